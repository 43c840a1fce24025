// Stand-in for the outside servers that the libraries call, both on 127.0.0.1:
// - a time-stamp authority (RFC 3161 over HTTP POST, HTTP Basic credentials), signing with a TSA
//   key and certificate made at start;
// - @firma's ValidarCertificado SOAP service over HTTPS, with a server certificate made at start
//   and written to CertOut (the file that ConfigAFirmaIfc.xml's RUTA_CERTIFICADO_AFIRMA pins). It
//   checks the WS-Security UsernameToken and computes the certificate's state against the CA
//   (Ca, a PEM file) and OpenSSL's CA database (Index, index.txt).
// Settings: --TsaPort --TsaUser --TsaPassword --AFirmaPort --AFirmaUser --AFirmaPassword --CertOut --Ca --Index
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
IConfiguration conf = builder.Configuration;
int tsaPort = conf.GetValue("TsaPort", 18318);
int afirmaPort = conf.GetValue("AFirmaPort", 18443);

X509Certificate2 serverCert = MakeServerCertificate();
File.WriteAllBytes(conf["CertOut"] ?? "afirma-servidor.cer", serverCert.RawData);
TimeStampTokenGenerator tokenGen = MakeTokenGenerator();
long serial = 0;

builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, tsaPort);
    k.Listen(IPAddress.Loopback, afirmaPort, l => l.UseHttps(serverCert));
});
WebApplication app = builder.Build();

app.Run(async ctx =>
{
    using MemoryStream body = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(body);
    if (ctx.Connection.LocalPort == tsaPort)
    {
        string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(conf["TsaUser"] + ":" + conf["TsaPassword"]));
        if (ctx.Request.Headers.Authorization.ToString() != expected)
        {
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"tsa\"";
            return;
        }
        // A body that is not a TimeStampReq throws here, so the client gets an HTTP 500 without a
        // TimeStampResp. RFC 3161 instead has the TSA answer such a request with a rejection
        // status (badDataFormat).
        TimeStampRequest req = new TimeStampRequest(body.ToArray());
        TimeStampResponse resp;
        lock (tokenGen)
        {
            resp = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed).Generate(req, BigInteger.ValueOf(++serial), DateTime.UtcNow);
        }
        ctx.Response.ContentType = "application/timestamp-reply";
        await ctx.Response.Body.WriteAsync(resp.GetEncoded());
        return;
    }
    string answer = ValidarCertificado(Encoding.UTF8.GetString(body.ToArray()), out bool fault);
    ctx.Response.StatusCode = fault ? 500 : 200;
    ctx.Response.ContentType = "text/xml; charset=utf-8";
    await ctx.Response.WriteAsync(answer);
});
app.Run();

string ValidarCertificado(string soap, out bool fault)
{
    XmlDocument doc = new XmlDocument { XmlResolver = null };
    doc.LoadXml(soap);
    fault = doc.GetElementsByTagName("Username", Wsse)[0]?.InnerText != conf["AFirmaUser"]
        || doc.GetElementsByTagName("Password", Wsse)[0]?.InnerText != conf["AFirmaPassword"];
    if (fault)
    {
        return Envelope("<soapenv:Fault><faultcode>wsse:FailedAuthentication</faultcode><faultstring>El usuario o la contraseña no son válidos</faultstring></soapenv:Fault>");
    }
    XmlDocument peticion = new XmlDocument { XmlResolver = null };
    peticion.LoadXml(doc.GetElementsByTagName("arg0")[0].InnerText);
    string respuesta;
    try
    {
        BcCertificate cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(peticion.GetElementsByTagName("certificado")[0].InnerText.Trim()));
        (string estado, string desc) = Estado(cert);
        respuesta = "<ResultadoProcesamiento><ResultadoValidacion><resultado>0</resultado><descripcion>Procesado</descripcion>"
            + "<ValidacionEstado><estado>" + estado + "</estado><descEstado>" + desc + "</descEstado></ValidacionEstado>"
            + "</ResultadoValidacion></ResultadoProcesamiento>";
    }
    catch (Exception exc)
    {
        respuesta = "<Excepcion><codigoError>COD_041</codigoError><descripcion>" + SecurityElement.Escape("Certificado no legible: " + exc.Message) + "</descripcion></Excepcion>";
    }
    string salida = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><mensajeSalida xmlns=\"http://afirmaws/ws/validacion\">"
        + "<peticion>ValidarCertificado</peticion><versionMsg>1.0</versionMsg><respuesta>" + respuesta + "</respuesta></mensajeSalida>";
    return Envelope("<ValidarCertificadoResponse><ValidarCertificadoReturn>" + SecurityElement.Escape(salida) + "</ValidarCertificadoReturn></ValidarCertificadoResponse>");
}

(string, string) Estado(BcCertificate cert)
{
    if (!cert.IsValidNow)
    {
        return ("1", "El certificado está fuera de su periodo de validez");
    }
    BcCertificate ca = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(conf["Ca"]));
    try
    {
        cert.Verify(ca.GetPublicKey());
    }
    catch (Exception)
    {
        return ("2", "El emisor del certificado no es conocido");
    }
    foreach (string line in File.ReadAllLines(conf["Index"]))
    {
        string[] cols = line.Split('\t');
        if (cols.Length > 3 && cols[0] == "R" && new BigInteger(cols[3], 16).Equals(cert.SerialNumber))
        {
            return ("3", "El certificado está revocado");
        }
    }
    return ("0", "El certificado es válido");
}

static string Envelope(string inner)
{
    return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
        + inner + "</soapenv:Body></soapenv:Envelope>";
}

static X509Certificate2 MakeServerCertificate()
{
    using RSA rsa = RSA.Create(2048);
    CertificateRequest req = new CertificateRequest("CN=127.0.0.1, O=Servidor @firma de pruebas", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    req.CertificateExtensions.Add(san.Build());
    using X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

static TimeStampTokenGenerator MakeTokenGenerator()
{
    RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
    kpg.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
    AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();
    X509Name name = new X509Name("CN=TSA de pruebas, O=Sellado de tiempo");
    X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
    gen.SetSerialNumber(BigInteger.One);
    gen.SetIssuerDN(name);
    gen.SetSubjectDN(name);
    gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
    gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
    gen.SetPublicKey(kp.Public);
    gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
    BcCertificate tsaCert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", kp.Private));
    TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(kp.Private, tsaCert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
    tokenGen.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCert }));
    return tokenGen;
}

partial class Program
{
    const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
}

/*
 * Reads a PDF with iTextSharp, checks each signature field, and returns one RetVerify per
 * signature while writing a plain-text report into strRet. Each method first copies certificates
 * from the Windows stores into a BouncyCastle list, then opens the PDF and walks the signature
 * names. For every signature it records the integrity result, trust, expiry, certificate details
 * and any embedded timestamp, optionally asking SARA for revocation. The VerifySignTsa pair walks
 * signatures in document order and passes the chain from SignCertificateChain; the VerifySignPKCS7
 * pair walks them in reverse and passes every certificate embedded in the signature. The overloads
 * taking strOcspUrl also run an OCSP query whose result replaces the revocation fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace SignVideo
{
	/// <summary>
	/// Holds no fields, so calls share no state; each call creates its own PdfReader and a new
	/// CertTools per signature.
	/// </summary>
	class CVerifyPdfFiles
	{
		/// <summary>
		/// Recibe el nombre de un PDF y verifica las firmas electrónicas que contiene.
		/// Devuelve: RetVerify[], array con cada firmar encontrada en el PDF.
		/// </summary>

		public RetVerify[] VerifySignTsa(string strSource, bool bWithSara, ref string strRet)
		{
			//Certificados de la máquiana conocidos ej: Firma PSIS, CA = FNMT
			X509Store rootStore = new X509Store(StoreName.Root,StoreLocation.CurrentUser);
			// Reads the current user's trusted roots and intermediate CAs; each collection is
			// taken before its store is closed.
			rootStore.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection rootcertificates = rootStore.Certificates;
			rootStore.Close();
			X509Store caStore = new X509Store( StoreName.CertificateAuthority, StoreLocation.CurrentUser);
			caStore.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection certificates = caStore.Certificates;
			caStore.Close();
			//bouncy de los certificados de la máquiana
			X509CertificateParser objParse=new X509CertificateParser();
			List<Org.BouncyCastle.X509.X509Certificate> listBouncy=new List<Org.BouncyCastle.X509.X509Certificate>();
			// Each Windows certificate is re-parsed from its raw DER bytes into a BouncyCastle
			// certificate; intermediate CAs are added first, then roots.
			foreach(X509Certificate2 cer in certificates)
			{
				Org.BouncyCastle.X509.X509Certificate bouncyCert=objParse.ReadCertificate(cer.GetRawCertData());
				listBouncy.Add(bouncyCert);
			}
			//Certificados de cadenas de confianza de FNMT/Otros
			foreach(X509Certificate2 cer in rootcertificates)
			{
				Org.BouncyCastle.X509.X509Certificate bouncyCert=objParse.ReadCertificate(cer.GetRawCertData());
				listBouncy.Add(bouncyCert);
			}
			// Opens the PDF by path; a missing or unreadable file makes the constructor throw
			// before strRet is touched.
			PdfReader reader=new PdfReader(strSource);
			AcroFields fields=reader.AcroFields;
			IList<string> names=fields.GetSignatureNames();
			// Sized to the signature count; t advances once per loop pass, so every slot is filled
			// unless the method returns early.
			RetVerify[] arrVerify=new RetVerify[names.Count];
			// Overwrites whatever the caller passed in strRet; the heading carries only the file
			// name, not its folder.
			strRet="INFORME DE: ";
			strRet+=Path.GetFileName(strSource);
			strRet+="\r\n\r\n";
			int t = 0;
			for (int k = 0; k < names.Count; ++k)
			{
				RetVerify objVerify=new RetVerify();
				string name = names[k];
				// Parses the field's PKCS#7 content; tsDate starts as the date the signer claims
				// and is replaced by the timestamp date later if a token exists.
				PdfPKCS7 pk = fields.VerifySignature(name);
				DateTime tsDate=pk.SignDate;
				//Comprueba si la firma es válida con el método propio de PdfPKCS7
				Org.BouncyCastle.X509.X509Certificate[] full  = pk.SignCertificateChain;
				// full is the chain iTextSharp builds for the signer, handed to EsDeConfianza
				// below.
				CertTools ct=new CertTools();
				objVerify.SignedBy=ct.GetCN(pk.SigningCertificate.SubjectDN.ToString());
				strRet+="* Firmado por: ";
				strRet+=objVerify.SignedBy;
				strRet+="\r\n";
				
				// Verify checks the signed digest against the document bytes; a false result is
				// only recorded and reported, and processing continues.
				objVerify.Integro = pk.Verify();
				strRet+="        Integridad: ";
				strRet+=objVerify.Integro.ToString();
				strRet+="\r\n";
								
				string[] arCA=ct.GetCA(pk.SigningCertificate.IssuerDN.ToString());
				// GetCA returns at least two entries; the first is preferred and the second is
				// used only when the first is empty, e.g. { "", "X" } gives issuer "X".
				string issuer=arCA[0];
				if(arCA[0]=="")
					issuer = arCA[1];

				objVerify.FecFirma=pk.SignDate;
				// EsDeConfianza sets DeConfianza through out and may append to strRet; when it
				// returns false the whole call returns null, dropping the results of every
				// signature already checked, while strRet keeps the partial report.
				if(!ct.EsDeConfianza(issuer,objVerify.SignedBy,pk.SigningCertificate,full,out objVerify.DeConfianza, ref strRet))
					return null;

				// Note the argument order: NotAfter first, then NotBefore.
				objVerify.Caducado=ct.ExpirationCheck(pk.SigningCertificate.NotAfter, pk.SigningCertificate.NotBefore );
				strRet+="        Caducidad: ";
				strRet+=objVerify.Caducado.ToString();
				strRet+="\r\n";
				
				strRet+="        Entidad CA: ";				
				strRet+=issuer;				
				strRet+="\r\n";
				objVerify.NameCA=issuer;

				strRet+="        Válido desde: ";
				strRet+=pk.SigningCertificate.NotBefore;
				strRet+="\r\n";
				objVerify.FecDesde=pk.SigningCertificate.NotBefore;

				strRet+="        Válido hasta: ";
				strRet+=pk.SigningCertificate.NotAfter;
				strRet+="\r\n";
				objVerify.FecHasta=pk.SigningCertificate.NotAfter;
				
				strRet+="        Número de serie: ";
				strRet+=pk.SigningCertificate.SerialNumber;
				strRet+="\r\n";
				// BouncyCastle's BigInteger.ToString gives the serial in decimal, matching what
				// the report line above prints.
				objVerify.SerialNamber=pk.SigningCertificate.SerialNumber.ToString();

				strRet+="        Versión: ";
				strRet+=pk.SigningCertificate.Version;
				strRet+="\r\n";
				objVerify.Version=pk.SigningCertificate.Version;

				// Fixed labels written for every signature; they are not read from the signature
				// itself.
				strRet+="        Tipo de firma: PKCS7\r\n";
				objVerify.TipoSign="PKCS7";
				strRet+="        Formato del certificado: X509\r\n";
				objVerify.FormatoCert="X509";

				strRet+="        Fecha de firma: ";
				// Convert.ToString formats the date with the current culture, so the report text
				// depends on the machine's settings.
				strRet+=Convert.ToString(pk.SignDate);
				strRet+="\r\n";
				objVerify.FecFirma=pk.SignDate;

				strRet+="        Nombre del Algoritmo de Firma: ";
				strRet+=pk.SigningCertificate.SigAlgName;
				strRet+="\r\n";
				objVerify.AlgName=pk.SigningCertificate.SigAlgName;

				strRet+="        OID del Algoritmo de Firma: ";
				strRet+=pk.SigningCertificate.SigAlgOid;
				strRet+="\r\n";
				objVerify.OIDSign=pk.SigningCertificate.SigAlgOid;

				
				// When a timestamp token is embedded, its date replaces the signer-claimed date in
				// tsDate.
				TimeStampToken ts=pk.TimeStampToken;
				if(ts != null)
					tsDate=pk.TimeStampDate;
				// Skipped when IsTsp is true, meaning the field is itself a document timestamp
				// rather than a signature carrying one, and skipped when there is no token.
				if (!pk.IsTsp && ts != null)
				{					
					// Checks that the token's message imprint matches the hash of this signature's
					// digest, i.e. the timestamp really covers this signature.
					bool verifyTST=pk.VerifyTimestampImprint();
					
				
					// This is the issuer DN from the token's signer identifier, the CA that issued
					// the TSA certificate, not the TSA's own subject.
					X509Name emitterBySignerID=ts.SignerID.Issuer;
					string stEmitterBysignerId=emitterBySignerID.ToString();

					// RespTsa is created only here, so it stays null for signatures without a
					// usable timestamp.
					objVerify.RespTsa=new RetTsa();
					strRet+="        Nombre del CA de TSA: ";
					strRet+=stEmitterBysignerId;
					strRet+="\r\n";
					objVerify.RespTsa.IssueTsa=stEmitterBysignerId;

					strRet+="        Verificación de Huella de TSA: ";
					strRet+=verifyTST.ToString();
					strRet+="\r\n";
					objVerify.RespTsa.VerifyTimeStamp=verifyTST;
				
					strRet+="        Fecha de TSA: ";
					strRet+=tsDate;
					strRet+="\r\n";
					objVerify.RespTsa.FecTsa=tsDate;

				}
				//Comprueba la revocación en SARA
				if (bWithSara)
				{
					// Preset to Unknown; ValidarCerAFirma receives the Base64 DER of the signing
					// certificate and fills DesripRevocacion through ref. Revocation results are
					// not added to strRet.
					objVerify.EstadoRevocacion=OCSPStatus.Unknown;
					Revocado valCert=new Revocado(); 
					objVerify.EstadoRevocacion=valCert.ValidarCerAFirma(Convert.ToBase64String(pk.SigningCertificate.GetEncoded()),ref objVerify.DesripRevocacion);					
				}
				// t always equals k here, so signature order in the array matches
				// GetSignatureNames.
				arrVerify[t]=objVerify;
				t++;
			}
			reader.Close();
		
			// Replaces the whole report, heading included; the returned array is empty, not null.
			if (names.Count == 0)
				strRet = "    DOCUMENTO NO FIRMADO.\r\n";

			return arrVerify;
		}	
	

		/// <summary>
		/// Same flow as the first VerifySignTsa, plus an OCSP check against strOcspUrl for each
		/// signing certificate.
		/// </summary>
		public RetVerify[] VerifySignTsa(string strSource, string strOcspUrl, bool bWithSara, ref string strRet)
		{
			//Certificados de la máquiana conocidos ej: Firma PSIS, CA = FNMT
			X509Store rootStore = new X509Store(StoreName.Root,StoreLocation.CurrentUser);
			rootStore.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection rootcertificates = rootStore.Certificates;
			rootStore.Close();
			X509Store caStore = new X509Store( StoreName.CertificateAuthority, StoreLocation.CurrentUser);
			caStore.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection certificates = caStore.Certificates;
			caStore.Close();
			//bouncy de los certificados de la máquiana
			X509CertificateParser objParse=new X509CertificateParser();
			List<Org.BouncyCastle.X509.X509Certificate> listBouncy=new List<Org.BouncyCastle.X509.X509Certificate>();
			foreach(X509Certificate2 cer in certificates)
			{
				Org.BouncyCastle.X509.X509Certificate bouncyCert=objParse.ReadCertificate(cer.GetRawCertData());
				listBouncy.Add(bouncyCert);
			}
			//Certificados de cadenas de confianza de FNMT/Otros
			foreach(X509Certificate2 cer in rootcertificates)
			{
				Org.BouncyCastle.X509.X509Certificate bouncyCert=objParse.ReadCertificate(cer.GetRawCertData());
				listBouncy.Add(bouncyCert);
			}
			// From here the per-signature steps match the overload above, including the null
			// return when trust fails.
			PdfReader reader=new PdfReader(strSource);
			AcroFields fields=reader.AcroFields;
			IList<string> names=fields.GetSignatureNames();
			RetVerify[] arrVerify=new RetVerify[names.Count];
			strRet="INFORME DE: ";
			strRet+=Path.GetFileName(strSource);
			strRet+="\r\n\r\n";
			int t = 0;
			for (int k = 0; k < names.Count; ++k)
			{
				RetVerify objVerify=new RetVerify();
				string name = names[k];
				PdfPKCS7 pk = fields.VerifySignature(name);
				DateTime tsDate=pk.SignDate;
				//Comprueba si la firma es válida con el método propio de PdfPKCS7
				Org.BouncyCastle.X509.X509Certificate[] full  = pk.SignCertificateChain;
				CertTools ct=new CertTools();
				objVerify.SignedBy=ct.GetCN(pk.SigningCertificate.SubjectDN.ToString());
				strRet+="* Firmado por: ";
				strRet+=objVerify.SignedBy;
				strRet+="\r\n";
				
				objVerify.Integro = pk.Verify();
				strRet+="        Integridad: ";
				strRet+=objVerify.Integro.ToString();
				strRet+="\r\n";
								
				string[] arCA=ct.GetCA(pk.SigningCertificate.IssuerDN.ToString());
				string issuer=arCA[0];
				if(arCA[0]=="")
					issuer = arCA[1];

				objVerify.FecFirma=pk.SignDate;
				// A false trust result returns null before any OCSP query is made for this
				// signature.
				if(!ct.EsDeConfianza(issuer,objVerify.SignedBy,pk.SigningCertificate,full,out objVerify.DeConfianza, ref strRet))
					return null;

				objVerify.Caducado=ct.ExpirationCheck(pk.SigningCertificate.NotAfter, pk.SigningCertificate.NotBefore );
				strRet+="        Caducidad: ";
				strRet+=objVerify.Caducado.ToString();
				strRet+="\r\n";
				
				strRet+="        Entidad CA: ";				
				strRet+=issuer;				
				strRet+="\r\n";
				objVerify.NameCA=issuer;

				strRet+="        Válido desde: ";
				strRet+=pk.SigningCertificate.NotBefore;
				strRet+="\r\n";
				objVerify.FecDesde=pk.SigningCertificate.NotBefore;

				strRet+="        Válido hasta: ";
				strRet+=pk.SigningCertificate.NotAfter;
				strRet+="\r\n";
				objVerify.FecHasta=pk.SigningCertificate.NotAfter;
				
				strRet+="        Número de serie: ";
				strRet+=pk.SigningCertificate.SerialNumber;
				strRet+="\r\n";
				objVerify.SerialNamber=pk.SigningCertificate.SerialNumber.ToString();

				strRet+="        Versión: ";
				strRet+=pk.SigningCertificate.Version;
				strRet+="\r\n";
				objVerify.Version=pk.SigningCertificate.Version;

				strRet+="        Tipo de firma: PKCS7\r\n";
				objVerify.TipoSign="PKCS7";
				strRet+="        Formato del certificado: X509\r\n";
				objVerify.FormatoCert="X509";

				strRet+="        Fecha de firma: ";
				strRet+=Convert.ToString(pk.SignDate);
				strRet+="\r\n";
				objVerify.FecFirma=pk.SignDate;

				strRet+="        Nombre del Algoritmo de Firma: ";
				strRet+=pk.SigningCertificate.SigAlgName;
				strRet+="\r\n";
				objVerify.AlgName=pk.SigningCertificate.SigAlgName;

				strRet+="        OID del Algoritmo de Firma: ";
				strRet+=pk.SigningCertificate.SigAlgOid;
				strRet+="\r\n";
				objVerify.OIDSign=pk.SigningCertificate.SigAlgOid;

				
				TimeStampToken ts=pk.TimeStampToken;
				if(ts != null)
					tsDate=pk.TimeStampDate;
				// Same timestamp rule as above: only signatures carrying a token, not document
				// timestamps.
				if (!pk.IsTsp && ts != null)
				{					
					bool verifyTST=pk.VerifyTimestampImprint();				
				
					X509Name emitterBySignerID=ts.SignerID.Issuer;
					string stEmitterBysignerId=emitterBySignerID.ToString();

					objVerify.RespTsa=new RetTsa();
					strRet+="        Nombre del CA de TSA: ";
					strRet+=stEmitterBysignerId;
					strRet+="\r\n";
					objVerify.RespTsa.IssueTsa=stEmitterBysignerId;

					strRet+="        Verificación de Huella de TSA: ";
					strRet+=verifyTST.ToString();
					strRet+="\r\n";
					objVerify.RespTsa.VerifyTimeStamp=verifyTST;
				
					strRet+="        Fecha de TSA: ";
					strRet+=tsDate;
					strRet+="\r\n";
					objVerify.RespTsa.FecTsa=tsDate;

				}
				//Comprueba la revocación en SARA
				if (bWithSara)
				{
					// When bWithSara is true the SARA result is written here but then replaced by
					// the OCSP result below.
					objVerify.EstadoRevocacion=OCSPStatus.Unknown;
					Revocado valCert=new Revocado(); 
					objVerify.EstadoRevocacion=valCert.ValidarCerAFirma(Convert.ToBase64String(pk.SigningCertificate.GetEncoded()),ref objVerify.DesripRevocacion);					
				}
				// Runs for every signature regardless of bWithSara, so EstadoRevocacion and
				// DesripRevocacion always end up holding the OCSP answer for strOcspUrl; nothing
				// about it goes into strRet.
				objVerify.EstadoRevocacion=new Revocado().OCSP_validation(pk.SigningCertificate,strOcspUrl,out objVerify.DesripRevocacion);

				arrVerify[t]=objVerify;
				t++;
			}
			reader.Close();
		
			if (names.Count == 0)
				strRet = "    DOCUMENTO NO FIRMADO.\r\n";

			// Empty array for an unsigned PDF, null when a trust check failed.
			return arrVerify;
		}	

			
		/// <summary>
		/// Sirve para verificar las firmas en formato PKCS7
		/// </summary>
		public RetVerify[] VerifySignPKCS7(string strSource, bool bWithSara, ref string strRet)
		{
			//Certificados de la máquiana conocidos ej: Firma PSIS, CA = FNMT
			X509Store rootStore = new X509Store(StoreName.Root,StoreLocation.LocalMachine);
			// Unlike VerifySignTsa this reads only the local machine's trusted root store;
			// intermediate CAs are not loaded.
			rootStore.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection certificates = rootStore.Certificates;
			//bouncy de los certificados de la máquiana
			X509CertificateParser objParse=new X509CertificateParser();
			List<Org.BouncyCastle.X509.X509Certificate> listBouncy=new List<Org.BouncyCastle.X509.X509Certificate>();
			foreach(X509Certificate2 cer in certificates)
			{
				Org.BouncyCastle.X509.X509Certificate bouncyCert=objParse.ReadCertificate(cer.GetRawCertData());
				listBouncy.Add(bouncyCert);
			}
			
			PdfReader reader=new PdfReader(strSource);
			AcroFields fields=reader.AcroFields;
			// The names are copied into an ArrayList so they can be indexed from the end in the
			// loop below.
			ArrayList names=new ArrayList();
			foreach(string name in fields.GetSignatureNames())
				names.Add(name);

			RetVerify[] arrVerify=new RetVerify[names.Count];
			strRet="INFORME DE: ";
			strRet+=Path.GetFileName(strSource);
			strRet+="\r\n\r\n";
			int t = 0;
			// Walks signatures from last to first, so with names [A, B, C] the array ends as [C,
			// B, A] and the report lists C first.
			for (int k = names.Count-1; k >=0; --k)
			{
				RetVerify objVerify=new RetVerify();
				string name = (string)names[k];
				PdfPKCS7 pk = fields.VerifySignature(name);
				DateTime tsDate=pk.SignDate;
				// Certificates holds every certificate embedded in the signature, not an ordered
				// chain; this is what EsDeConfianza receives here.
				Org.BouncyCastle.X509.X509Certificate[] full  = pk.Certificates;

				CertTools ct=new CertTools();

			
				objVerify.SignedBy=ct.GetCN(pk.SigningCertificate.SubjectDN.ToString());
				strRet+="* Firmado por: ";
				strRet+=objVerify.SignedBy;
				strRet+="\r\n";
				
				objVerify.Integro = pk.Verify();
				strRet+="        Integridad: ";
				strRet+=objVerify.Integro.ToString();
				strRet+="\r\n";
								
				string[] arCA=ct.GetCA(pk.SigningCertificate.IssuerDN.ToString());
				string issuer=arCA[0];
				if(arCA[0]=="")
					issuer = arCA[1];

				objVerify.FecFirma=pk.SignDate;
				// False aborts the whole call with null, as in VerifySignTsa.
				if(!ct.EsDeConfianza(issuer,objVerify.SignedBy,pk.SigningCertificate,full,out objVerify.DeConfianza, ref strRet))
					return null;

				objVerify.Caducado=ct.ExpirationCheck(pk.SigningCertificate.NotAfter, pk.SigningCertificate.NotBefore );
				strRet+="        Caducidad: ";
				strRet+=objVerify.Caducado.ToString();
				strRet+="\r\n";

				//Comprueba la revocación en SARA
				if (bWithSara)
				{
					// Revocation is checked here, before the CA details are reported; the result
					// goes only into the RetVerify fields.
					objVerify.EstadoRevocacion=OCSPStatus.Unknown;
					Revocado valCert=new Revocado(); 
					objVerify.EstadoRevocacion=valCert.ValidarCerAFirma(Convert.ToBase64String(pk.SigningCertificate.GetEncoded()),ref objVerify.DesripRevocacion);					
				}

				strRet+="        Entidad CA: ";				
				strRet+=issuer;				
				strRet+="\r\n";
				objVerify.NameCA=issuer;

				strRet+="        Válido desde: ";
				strRet+=pk.SigningCertificate.NotBefore;
				strRet+="\r\n";
				objVerify.FecDesde=pk.SigningCertificate.NotBefore;

				strRet+="        Válido hasta: ";
				strRet+=pk.SigningCertificate.NotAfter;
				strRet+="\r\n";
				objVerify.FecHasta=pk.SigningCertificate.NotAfter;
				
				strRet+="        Número de serie: ";
				strRet+=pk.SigningCertificate.SerialNumber;
				strRet+="\r\n";
				objVerify.SerialNamber=pk.SigningCertificate.SerialNumber.ToString();

				strRet+="        Versión: ";
				strRet+=pk.SigningCertificate.Version;
				strRet+="\r\n";
				objVerify.Version=pk.SigningCertificate.Version;

				strRet+="        Tipo de firma: PKCS7\r\n";
				objVerify.TipoSign="PKCS7";
				strRet+="        Formato del certificado: X509\r\n";
				objVerify.FormatoCert="X509";

				strRet+="        Fecha de firma: ";
				strRet+=Convert.ToString(pk.SignDate);
				strRet+="\r\n";
				objVerify.FecFirma=pk.SignDate;

				strRet+="        Nombre del Algoritmo de Firma: ";
				strRet+=pk.SigningCertificate.SigAlgName;
				strRet+="\r\n";
				objVerify.AlgName=pk.SigningCertificate.SigAlgName;

				strRet+="        OID del Algoritmo de Firma: ";
				strRet+=pk.SigningCertificate.SigAlgOid;
				strRet+="\r\n";
				objVerify.OIDSign=pk.SigningCertificate.SigAlgOid;

				
				TimeStampToken ts=pk.TimeStampToken;
				if(ts != null)
					tsDate=pk.TimeStampDate;
				// Timestamp fields are filled only when a token exists and the field is not a
				// document timestamp.
				if (!pk.IsTsp && ts != null)
				{					
					bool verifyTST=pk.VerifyTimestampImprint();				
				
					X509Name emitterBySignerID=ts.SignerID.Issuer;
					string stEmitterBysignerId=emitterBySignerID.ToString();

					objVerify.RespTsa=new RetTsa();
					strRet+="        Nombre del CA de TSA: ";
					strRet+=stEmitterBysignerId;
					strRet+="\r\n";
					objVerify.RespTsa.IssueTsa=stEmitterBysignerId;

					strRet+="        Verificación de Huella de TSA: ";
					strRet+=verifyTST.ToString();
					strRet+="\r\n";
					objVerify.RespTsa.VerifyTimeStamp=verifyTST;
				
					strRet+="        Fecha de TSA: ";
					strRet+=tsDate;
					strRet+="\r\n";
					objVerify.RespTsa.FecTsa=tsDate;

				}
				// t counts up while k counts down, so slot t holds name index Count-1-t.
				arrVerify[t]=objVerify;
				t++;
			}
			reader.Close();
		
			if (names.Count == 0)
				strRet = "    DOCUMENTO NO FIRMADO.\r\n";

			// Empty array for an unsigned PDF, null when a trust check failed.
			return arrVerify;
		}

		/// <summary>
		/// Same reverse-order flow as the VerifySignPKCS7 overload above, plus an OCSP check
		/// against strOcspUrl.
		/// </summary>
		public RetVerify[] VerifySignPKCS7(string strSource, string strOcspUrl, bool bWithSara, ref string strRet)
		{
			//Certificados de la máquiana conocidos ej: Firma PSIS, CA = FNMT
			X509Store rootStore = new X509Store(StoreName.Root,StoreLocation.LocalMachine);
			rootStore.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection certificates = rootStore.Certificates;
			//bouncy de los certificados de la máquiana
			X509CertificateParser objParse=new X509CertificateParser();
			List<Org.BouncyCastle.X509.X509Certificate> listBouncy=new List<Org.BouncyCastle.X509.X509Certificate>();
			foreach(X509Certificate2 cer in certificates)
			{
				Org.BouncyCastle.X509.X509Certificate bouncyCert=objParse.ReadCertificate(cer.GetRawCertData());
				listBouncy.Add(bouncyCert);
			}
			
			PdfReader reader=new PdfReader(strSource);
			AcroFields fields=reader.AcroFields;
			ArrayList names=new ArrayList();
			foreach(string name in fields.GetSignatureNames())
				names.Add(name);

			RetVerify[] arrVerify=new RetVerify[names.Count];
			strRet="INFORME DE: ";
			strRet+=Path.GetFileName(strSource);
			strRet+="\r\n\r\n";
			int t = 0;
			// Reverse order as above: the array and the report start with the last signature name.
			for (int k = names.Count-1; k >=0; --k)
			{
				RetVerify objVerify=new RetVerify();
				string name = (string)names[k];
				PdfPKCS7 pk = fields.VerifySignature(name);
				DateTime tsDate=pk.SignDate;
				Org.BouncyCastle.X509.X509Certificate[] full  = pk.Certificates;

				CertTools ct=new CertTools();

			
				objVerify.SignedBy=ct.GetCN(pk.SigningCertificate.SubjectDN.ToString());
				strRet+="* Firmado por: ";
				strRet+=objVerify.SignedBy;
				strRet+="\r\n";
				
				objVerify.Integro = pk.Verify();
				strRet+="        Integridad: ";
				strRet+=objVerify.Integro.ToString();
				strRet+="\r\n";
								
				string[] arCA=ct.GetCA(pk.SigningCertificate.IssuerDN.ToString());
				string issuer=arCA[0];
				if(arCA[0]=="")
					issuer = arCA[1];

				objVerify.FecFirma=pk.SignDate;
				// Returning null here also skips the SARA and OCSP checks for this and later
				// signatures.
				if(!ct.EsDeConfianza(issuer,objVerify.SignedBy,pk.SigningCertificate,full,out objVerify.DeConfianza, ref strRet))
					return null;

				objVerify.Caducado=ct.ExpirationCheck(pk.SigningCertificate.NotAfter, pk.SigningCertificate.NotBefore );
				strRet+="        Caducidad: ";
				strRet+=objVerify.Caducado.ToString();
				strRet+="\r\n";

				//Comprueba la revocación en SARA
				if (bWithSara)
				{
					// Any SARA result written here is replaced by the OCSP call on the next
					// statement.
					objVerify.EstadoRevocacion=OCSPStatus.Unknown;
					Revocado valCert=new Revocado(); 
					objVerify.EstadoRevocacion=valCert.ValidarCerAFirma(Convert.ToBase64String(pk.SigningCertificate.GetEncoded()),ref objVerify.DesripRevocacion);					
				}
				// Runs for every signature, so the OCSP answer always decides EstadoRevocacion and
				// DesripRevocacion, whatever bWithSara is.
				objVerify.EstadoRevocacion=new Revocado().OCSP_validation(pk.SigningCertificate,strOcspUrl,out objVerify.DesripRevocacion);

				strRet+="        Entidad CA: ";				
				strRet+=issuer;				
				strRet+="\r\n";
				objVerify.NameCA=issuer;

				strRet+="        Válido desde: ";
				strRet+=pk.SigningCertificate.NotBefore;
				strRet+="\r\n";
				objVerify.FecDesde=pk.SigningCertificate.NotBefore;

				strRet+="        Válido hasta: ";
				strRet+=pk.SigningCertificate.NotAfter;
				strRet+="\r\n";
				objVerify.FecHasta=pk.SigningCertificate.NotAfter;
				
				strRet+="        Número de serie: ";
				strRet+=pk.SigningCertificate.SerialNumber;
				strRet+="\r\n";
				objVerify.SerialNamber=pk.SigningCertificate.SerialNumber.ToString();

				strRet+="        Versión: ";
				strRet+=pk.SigningCertificate.Version;
				strRet+="\r\n";
				objVerify.Version=pk.SigningCertificate.Version;

				strRet+="        Tipo de firma: PKCS7\r\n";
				objVerify.TipoSign="PKCS7";
				strRet+="        Formato del certificado: X509\r\n";
				objVerify.FormatoCert="X509";

				strRet+="        Fecha de firma: ";
				strRet+=Convert.ToString(pk.SignDate);
				strRet+="\r\n";
				objVerify.FecFirma=pk.SignDate;

				strRet+="        Nombre del Algoritmo de Firma: ";
				strRet+=pk.SigningCertificate.SigAlgName;
				strRet+="\r\n";
				objVerify.AlgName=pk.SigningCertificate.SigAlgName;

				strRet+="        OID del Algoritmo de Firma: ";
				strRet+=pk.SigningCertificate.SigAlgOid;
				strRet+="\r\n";
				objVerify.OIDSign=pk.SigningCertificate.SigAlgOid;

				
				TimeStampToken ts=pk.TimeStampToken;
				if(ts != null)
					tsDate=pk.TimeStampDate;
				// Same timestamp rule: a token must exist and the field must not be a document
				// timestamp.
				if (!pk.IsTsp && ts != null)
				{					
					bool verifyTST=pk.VerifyTimestampImprint();				
				
					X509Name emitterBySignerID=ts.SignerID.Issuer;
					string stEmitterBysignerId=emitterBySignerID.ToString();

					objVerify.RespTsa=new RetTsa();
					strRet+="        Nombre del CA de TSA: ";
					strRet+=stEmitterBysignerId;
					strRet+="\r\n";
					objVerify.RespTsa.IssueTsa=stEmitterBysignerId;

					strRet+="        Verificación de Huella de TSA: ";
					strRet+=verifyTST.ToString();
					strRet+="\r\n";
					objVerify.RespTsa.VerifyTimeStamp=verifyTST;
				
					strRet+="        Fecha de TSA: ";
					strRet+=tsDate;
					strRet+="\r\n";
					objVerify.RespTsa.FecTsa=tsDate;

				}
				arrVerify[t]=objVerify;
				t++;
			}
			reader.Close();
		
			if (names.Count == 0)
				strRet = "    DOCUMENTO NO FIRMADO.\r\n";

			// Empty array when the PDF has no signatures; strRet then holds only the
			// unsigned-document line.
			return arrVerify;
		}
											
	}
	
}

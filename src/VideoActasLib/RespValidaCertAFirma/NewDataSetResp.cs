#pragma warning disable 1591

namespace VideoActasLib.RespValidaCertAFirma {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://afirmaws/ws/validacion")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://afirmaws/ws/validacion", IsNullable=false)]
    public partial class mensajeSalida {
        
        private string peticionField;
        
        private string versionMsgField;
        
        private mensajeSalidaRespuestaResultadoProcesamientoResultadoValidacion[][] respuestaField;
        
        /// <remarks/>
        public string peticion {
            get {
                return this.peticionField;
            }
            set {
                this.peticionField = value;
            }
        }
        
        /// <remarks/>
        public string versionMsg {
            get {
                return this.versionMsgField;
            }
            set {
                this.versionMsgField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("ResultadoProcesamiento", typeof(mensajeSalidaRespuestaResultadoProcesamientoResultadoValidacion[]), IsNullable=false)]
        [System.Xml.Serialization.XmlArrayItemAttribute("ResultadoValidacion", typeof(mensajeSalidaRespuestaResultadoProcesamientoResultadoValidacion), IsNullable=false, NestingLevel=1)]
        public mensajeSalidaRespuestaResultadoProcesamientoResultadoValidacion[][] respuesta {
            get {
                return this.respuestaField;
            }
            set {
                this.respuestaField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://afirmaws/ws/validacion")]
    public partial class mensajeSalidaRespuestaResultadoProcesamientoResultadoValidacion {
        
        private string resultadoField;
        
        private string descripcionField;
        
        private mensajeSalidaRespuestaResultadoProcesamientoResultadoValidacionValidacionSimple[] validacionSimpleField;
        
        /// <remarks/>
        public string resultado {
            get {
                return this.resultadoField;
            }
            set {
                this.resultadoField = value;
            }
        }
        
        /// <remarks/>
        public string descripcion {
            get {
                return this.descripcionField;
            }
            set {
                this.descripcionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ValidacionSimple")]
        public mensajeSalidaRespuestaResultadoProcesamientoResultadoValidacionValidacionSimple[] ValidacionSimple {
            get {
                return this.validacionSimpleField;
            }
            set {
                this.validacionSimpleField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://afirmaws/ws/validacion")]
    public partial class mensajeSalidaRespuestaResultadoProcesamientoResultadoValidacionValidacionSimple {
        
        private string codigoResultadoField;
        
        private string descResultadoField;
        
        /// <remarks/>
        public string codigoResultado {
            get {
                return this.codigoResultadoField;
            }
            set {
                this.codigoResultadoField = value;
            }
        }
        
        /// <remarks/>
        public string descResultado {
            get {
                return this.descResultadoField;
            }
            set {
                this.descResultadoField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://afirmaws/ws/validacion")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://afirmaws/ws/validacion", IsNullable=false)]
    public partial class NewDataSetResp {
        
        private mensajeSalida[] itemsField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("mensajeSalida")]
        public mensajeSalida[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
    }
}

#pragma warning restore 1591

using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;

namespace IO.Swagger.Model
{
    /// <summary>
    /// Serializable record with 24 members. The nested enums carry StringEnumConverter, which
    /// writes them under their EnumMember text (for example "Pauci-sintomatico" or "Genitore o
    /// familiare"), not the C# member names. Renaming a member is harmless, but changing a Value
    /// string changes the wire format.
    /// </summary>
    [DataContract]
    public class AntigeniciInput : IEquatable<AntigeniciInput>, IValidatableObject
    {
        /// <summary>
        /// Gets or Sets AslOperatore
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum AslOperatoreEnum
        {
            /// <summary>
            /// Enum Code201 for 201
            /// </summary>
            [EnumMember(Value = "201")]
            Code201 = 1,

            /// <summary>
            /// Enum Code202 for 202
            /// </summary>
            [EnumMember(Value = "202")]
            Code202 = 2,

            /// <summary>
            /// Enum Code203 for 203
            /// </summary>
            [EnumMember(Value = "203")]
            Code203 = 3,

            /// <summary>
            /// Enum Code204 for 204
            /// </summary>
            [EnumMember(Value = "204")]
            Code204 = 4,

            /// <summary>
            /// Enum Code205 for 205
            /// </summary>
            [EnumMember(Value = "205")]
            Code205 = 5,

            /// <summary>
            /// Enum Code206 for 206
            /// </summary>
            [EnumMember(Value = "206")]
            Code206 = 6,

            /// <summary>
            /// Enum Code207 for 207
            /// </summary>
            [EnumMember(Value = "207")]
            Code207 = 7
        }
        /// <summary>
        /// Gets or Sets AslOperatore
        /// </summary>
        [DataMember(Name = "aslOperatore", EmitDefaultValue = false)]
        public AslOperatoreEnum? AslOperatore { get; set; }
        /// <summary>
        /// Gets or Sets CampagnaScreening
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum CampagnaScreeningEnum
        {
            /// <summary>
            /// Enum ScuolaSicura for ScuolaSicura
            /// </summary>
            [EnumMember(Value = "ScuolaSicura")]
            ScuolaSicura = 1,

            /// <summary>
            /// Enum No for No
            /// </summary>
            [EnumMember(Value = "No")]
            No = 2
        }
        /// <summary>
        /// Gets or Sets CampagnaScreening
        /// </summary>
        [DataMember(Name = "campagnaScreening", EmitDefaultValue = false)]
        public CampagnaScreeningEnum? CampagnaScreening { get; set; }
        /// <summary>
        /// Gets or Sets Risultato
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum RisultatoEnum
        {
            /// <summary>
            /// Enum P for P
            /// </summary>
            [EnumMember(Value = "P")]
            P = 1,

            /// <summary>
            /// Enum N for N
            /// </summary>
            [EnumMember(Value = "N")]
            N = 2,

            /// <summary>
            /// Enum NV for NV
            /// </summary>
            [EnumMember(Value = "NV")]
            NV = 3
        }
        /// <summary>
        /// Gets or Sets Risultato
        /// </summary>
        [DataMember(Name = "risultato", EmitDefaultValue = false)]
        public RisultatoEnum Risultato { get; set; }
        /// <summary>
        /// Gets or Sets Sintomatologia
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum SintomatologiaEnum
        {
            /// <summary>
            /// Enum Asintomatico for Asintomatico
            /// </summary>
            [EnumMember(Value = "Asintomatico")]
            Asintomatico = 1,

            /// <summary>
            /// Enum Lieve for Lieve
            /// </summary>
            [EnumMember(Value = "Lieve")]
            Lieve = 2,

            /// <summary>
            /// Enum PauciSintomatico for Pauci-sintomatico
            /// </summary>
            [EnumMember(Value = "Pauci-sintomatico")]
            PauciSintomatico = 3,

            /// <summary>
            /// Enum Critico for Critico
            /// </summary>
            [EnumMember(Value = "Critico")]
            Critico = 4,

            /// <summary>
            /// Enum Severo for Severo
            /// </summary>
            [EnumMember(Value = "Severo")]
            Severo = 5
        }
        /// <summary>
        /// Gets or Sets Sintomatologia
        /// </summary>
        [DataMember(Name = "sintomatologia", EmitDefaultValue = false)]
        public SintomatologiaEnum? Sintomatologia { get; set; }
        /// <summary>
        /// Gets or Sets Soggetto
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum SoggettoEnum
        {
            /// <summary>
            /// Enum Studente for Studente
            /// </summary>
            [EnumMember(Value = "Studente")]
            Studente = 1,

            /// <summary>
            /// Enum Genitoreofamiliare for Genitore o familiare
            /// </summary>
            [EnumMember(Value = "Genitore o familiare")]
            Genitoreofamiliare = 2,

            /// <summary>
            /// Enum Docente for Docente
            /// </summary>
            [EnumMember(Value = "Docente")]
            Docente = 3,

            /// <summary>
            /// Enum PersonaleATA for Personale ATA
            /// </summary>
            [EnumMember(Value = "Personale ATA")]
            PersonaleATA = 4,

            /// <summary>
            /// Enum ConviventeATA for Convivente ATA
            /// </summary>
            [EnumMember(Value = "Convivente ATA")]
            ConviventeATA = 5,

            /// <summary>
            /// Enum ConviventeDocente for Convivente Docente
            /// </summary>
            [EnumMember(Value = "Convivente Docente")]
            ConviventeDocente = 6,

            /// <summary>
            /// Enum Dirigente for Dirigente
            /// </summary>
            [EnumMember(Value = "Dirigente")]
            Dirigente = 7
        }
        /// <summary>
        /// Gets or Sets Soggetto
        /// </summary>
        [DataMember(Name = "soggetto", EmitDefaultValue = false)]
        public SoggettoEnum? Soggetto { get; set; }
        /// <summary>
        /// Gets or Sets SoggettoGravidanza
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum SoggettoGravidanzaEnum
        {
            /// <summary>
            /// Enum Si for Si
            /// </summary>
            [EnumMember(Value = "Si")]
            Si = 1,

            /// <summary>
            /// Enum No for No
            /// </summary>
            [EnumMember(Value = "No")]
            No = 2
        }
        /// <summary>
        /// Gets or Sets SoggettoGravidanza
        /// </summary>
        [DataMember(Name = "soggettoGravidanza", EmitDefaultValue = false)]
        public SoggettoGravidanzaEnum? SoggettoGravidanza { get; set; }
        /// <summary>
        /// Gets or Sets SoggettoOperatore
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum SoggettoOperatoreEnum
        {
            /// <summary>
            /// Enum Medicopressostudio for Medico presso studio
            /// </summary>
            [EnumMember(Value = "Medico presso studio")]
            Medicopressostudio = 1,

            /// <summary>
            /// Enum Medicopressoaltro for Medico presso altro
            /// </summary>
            [EnumMember(Value = "Medico presso altro")]
            Medicopressoaltro = 2,

            /// <summary>
            /// Enum Farmacia for Farmacia
            /// </summary>
            [EnumMember(Value = "Farmacia")]
            Farmacia = 3,

            /// <summary>
            /// Enum MedicinaUrgenzaTerritoriale for MedicinaUrgenzaTerritoriale
            /// </summary>
            [EnumMember(Value = "MedicinaUrgenzaTerritoriale")]
            MedicinaUrgenzaTerritoriale = 4,

            /// <summary>
            /// Enum Laboratorio for Laboratorio
            /// </summary>
            [EnumMember(Value = "Laboratorio")]
            Laboratorio = 5
        }
        /// <summary>
        /// Gets or Sets SoggettoOperatore
        /// </summary>
        [DataMember(Name = "soggettoOperatore", EmitDefaultValue = false)]
        public SoggettoOperatoreEnum SoggettoOperatore { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="AntigeniciInput" /> class.
        /// </summary>
        [JsonConstructorAttribute]
        protected AntigeniciInput() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="AntigeniciInput" /> class.
        /// </summary>
        /// <param name="aslOperatore">aslOperatore.</param>
        /// <param name="campagnaScreening">campagnaScreening.</param>
        /// <param name="cfAssistito">cfAssistito (required).</param>
        /// <param name="cfMedicoTitolare">cfMedicoTitolare (required).</param>
        /// <param name="clientId">clientId.</param>
        /// <param name="dataEsecuzioneTestSierologico">dataEsecuzioneTestSierologico (required).</param>
        /// <param name="dataEsitazioneTest">dataEsitazioneTest (required).</param>
        /// <param name="dataInizioSintomi">dataInizioSintomi.</param>
        /// <param name="dataPresumibileParto">dataPresumibileParto.</param>
        /// <param name="idUtenteRichiedente">idUtenteRichiedente (required).</param>
        /// <param name="istituto">istituto.</param>
        /// <param name="nomeStruttura">nomeStruttura.</param>
        /// <param name="nrfe">nrfe.</param>
        /// <param name="oraEsitazioneTest">oraEsitazioneTest (required).</param>
        /// <param name="orarioTest">orarioTest (required).</param>
        /// <param name="pdfReferto">pdfReferto.</param>
        /// <param name="protocolloTransazione">protocolloTransazione.</param>
        /// <param name="risultato">risultato (required).</param>
        /// <param name="sintomatologia">sintomatologia.</param>
        /// <param name="soggetto">soggetto.</param>
        /// <param name="soggettoGravidanza">soggettoGravidanza.</param>
        /// <param name="soggettoOperatore">soggettoOperatore (required).</param>
        /// <param name="telefono">telefono.</param>
        /// <param name="tipologiaTest">tipologiaTest (required).</param>
        public AntigeniciInput(AslOperatoreEnum? aslOperatore = default(AslOperatoreEnum?), CampagnaScreeningEnum? campagnaScreening = default(CampagnaScreeningEnum?), string cfAssistito = default(string), string cfMedicoTitolare = default(string), string clientId = default(string), string dataEsecuzioneTestSierologico = default(string), string dataEsitazioneTest = default(string), string dataInizioSintomi = default(string), string dataPresumibileParto = default(string), string idUtenteRichiedente = default(string), string istituto = default(string), string nomeStruttura = default(string), string nrfe = default(string), string oraEsitazioneTest = default(string), string orarioTest = default(string), string pdfReferto = default(string), string protocolloTransazione = default(string), RisultatoEnum risultato = default(RisultatoEnum), SintomatologiaEnum? sintomatologia = default(SintomatologiaEnum?), SoggettoEnum? soggetto = default(SoggettoEnum?), SoggettoGravidanzaEnum? soggettoGravidanza = default(SoggettoGravidanzaEnum?), SoggettoOperatoreEnum soggettoOperatore = default(SoggettoOperatoreEnum), string telefono = default(string), long? tipologiaTest = default(long?))
        {
            // to ensure "cfAssistito" is required (not null)
            if (cfAssistito == null)
            {
                // The required-field checks run one at a time in parameter order, so only the
                // first null among them is reported. A caller with several missing fields fixes
                // them one exception at a time. Empty strings pass, because only null is rejected.
                throw new InvalidDataException("cfAssistito is a required property for AntigeniciInput and cannot be null");
            }
            else
            {
                // Null is the only rejected value here. An empty or whitespace string is stored as
                // it is and will be serialized.
                this.CfAssistito = cfAssistito;
            }
            // to ensure "cfMedicoTitolare" is required (not null)
            if (cfMedicoTitolare == null)
            {
                throw new InvalidDataException("cfMedicoTitolare is a required property for AntigeniciInput and cannot be null");
            }
            else
            {
                this.CfMedicoTitolare = cfMedicoTitolare;
            }
            // to ensure "dataEsecuzioneTestSierologico" is required (not null)
            if (dataEsecuzioneTestSierologico == null)
            {
                throw new InvalidDataException("dataEsecuzioneTestSierologico is a required property for AntigeniciInput and cannot be null");
            }
            else
            {
                this.DataEsecuzioneTestSierologico = dataEsecuzioneTestSierologico;
            }
            // to ensure "dataEsitazioneTest" is required (not null)
            if (dataEsitazioneTest == null)
            {
                throw new InvalidDataException("dataEsitazioneTest is a required property for AntigeniciInput and cannot be null");
            }
            else
            {
                this.DataEsitazioneTest = dataEsitazioneTest;
            }
            // to ensure "idUtenteRichiedente" is required (not null)
            if (idUtenteRichiedente == null)
            {
                throw new InvalidDataException("idUtenteRichiedente is a required property for AntigeniciInput and cannot be null");
            }
            else
            {
                this.IdUtenteRichiedente = idUtenteRichiedente;
            }
            // to ensure "oraEsitazioneTest" is required (not null)
            if (oraEsitazioneTest == null)
            {
                throw new InvalidDataException("oraEsitazioneTest is a required property for AntigeniciInput and cannot be null");
            }
            else
            {
                this.OraEsitazioneTest = oraEsitazioneTest;
            }
            // to ensure "orarioTest" is required (not null)
            if (orarioTest == null)
            {
                throw new InvalidDataException("orarioTest is a required property for AntigeniciInput and cannot be null");
            }
            else
            {
                this.OrarioTest = orarioTest;
            }
            // Risultato and SoggettoOperatore are non-nullable enums, so they get no null check.
            // When a caller omits them they hold 0, which names no member because every member
            // starts at 1. A 0 still passes the constructor and validation.
            this.Risultato = risultato;
            // Any unset SoggettoOperatore stays 0, not a listed member, so StringEnumConverter
            // writes it as a number rather than one of the EnumMember strings.
            this.SoggettoOperatore = soggettoOperatore;
            // to ensure "tipologiaTest" is required (not null)
            if (tipologiaTest == null)
            {
                // TipologiaTest is long? but still required, so 0 or a negative number is accepted
                // and only a missing value is rejected.
                throw new InvalidDataException("tipologiaTest is a required property for AntigeniciInput and cannot be null");
            }
            else
            {
                // The value is stored as a nullable, so a later setter call can still clear it to
                // null even though the constructor demanded it.
                this.TipologiaTest = tipologiaTest;
            }
            // Optional members are assigned last, after every required check has passed. A
            // constructor that throws therefore never leaves a half-filled instance visible to the
            // caller.
            this.AslOperatore = aslOperatore;
            // The remaining optional members accept null and are copied without any check. An
            // empty string is kept as it is, distinct from null in both Equals and serialization.
            this.CampagnaScreening = campagnaScreening;
            this.ClientId = clientId;
            this.DataInizioSintomi = dataInizioSintomi;
            this.DataPresumibileParto = dataPresumibileParto;
            this.Istituto = istituto;
            this.NomeStruttura = nomeStruttura;
            this.Nrfe = nrfe;
            this.PdfReferto = pdfReferto;
            this.ProtocolloTransazione = protocolloTransazione;
            this.Sintomatologia = sintomatologia;
            this.Soggetto = soggetto;
            this.SoggettoGravidanza = soggettoGravidanza;
            this.Telefono = telefono;
        }

        /// <summary>
        /// Gets or Sets CfAssistito
        /// </summary>
        [DataMember(Name = "cfAssistito", EmitDefaultValue = false)]
        public string CfAssistito { get; set; }

        /// <summary>
        /// Gets or Sets CfMedicoTitolare
        /// </summary>
        [DataMember(Name = "cfMedicoTitolare", EmitDefaultValue = false)]
        public string CfMedicoTitolare { get; set; }

        /// <summary>
        /// Gets or Sets ClientId
        /// </summary>
        [DataMember(Name = "clientId", EmitDefaultValue = false)]
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or Sets DataEsecuzioneTestSierologico
        /// </summary>
        [DataMember(Name = "dataEsecuzioneTestSierologico", EmitDefaultValue = false)]
        public string DataEsecuzioneTestSierologico { get; set; }

        /// <summary>
        /// Gets or Sets DataEsitazioneTest
        /// </summary>
        [DataMember(Name = "dataEsitazioneTest", EmitDefaultValue = false)]
        public string DataEsitazioneTest { get; set; }

        /// <summary>
        /// Gets or Sets DataInizioSintomi
        /// </summary>
        [DataMember(Name = "dataInizioSintomi", EmitDefaultValue = false)]
        public string DataInizioSintomi { get; set; }

        /// <summary>
        /// Gets or Sets DataPresumibileParto
        /// </summary>
        [DataMember(Name = "dataPresumibileParto", EmitDefaultValue = false)]
        public string DataPresumibileParto { get; set; }

        /// <summary>
        /// Gets or Sets IdUtenteRichiedente
        /// </summary>
        [DataMember(Name = "idUtenteRichiedente", EmitDefaultValue = false)]
        public string IdUtenteRichiedente { get; set; }

        /// <summary>
        /// Gets or Sets Istituto
        /// </summary>
        [DataMember(Name = "istituto", EmitDefaultValue = false)]
        public string Istituto { get; set; }

        /// <summary>
        /// Gets or Sets NomeStruttura
        /// </summary>
        [DataMember(Name = "nomeStruttura", EmitDefaultValue = false)]
        public string NomeStruttura { get; set; }

        /// <summary>
        /// Gets or Sets Nrfe
        /// </summary>
        [DataMember(Name = "nrfe", EmitDefaultValue = false)]
        public string Nrfe { get; set; }

        /// <summary>
        /// Gets or Sets OraEsitazioneTest
        /// </summary>
        [DataMember(Name = "oraEsitazioneTest", EmitDefaultValue = false)]
        public string OraEsitazioneTest { get; set; }

        /// <summary>
        /// Gets or Sets OrarioTest
        /// </summary>
        [DataMember(Name = "orarioTest", EmitDefaultValue = false)]
        public string OrarioTest { get; set; }

        /// <summary>
        /// Gets or Sets PdfReferto
        /// </summary>
        [DataMember(Name = "pdfReferto", EmitDefaultValue = false)]
        public string PdfReferto { get; set; }

        /// <summary>
        /// Gets or Sets ProtocolloTransazione
        /// </summary>
        [DataMember(Name = "protocolloTransazione", EmitDefaultValue = false)]
        public string ProtocolloTransazione { get; set; }

        /// <summary>
        /// Gets or Sets Telefono
        /// </summary>
        [DataMember(Name = "telefono", EmitDefaultValue = false)]
        public string Telefono { get; set; }

        /// <summary>
        /// Gets or Sets TipologiaTest
        /// </summary>
        [DataMember(Name = "tipologiaTest", EmitDefaultValue = false)]
        public long? TipologiaTest { get; set; }
        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
            // This is a plain-text dump for logs or debugging and is not the JSON form. Nulls
            // appear as empty text after the colon, and enums print their C# member names, not
            // their EnumMember strings.
            var sb = new StringBuilder();
            sb.Append("class AntigeniciInput {\n");
            // A nullable enum holding no value appends nothing, so "AslOperatore: " followed by a
            // newline means the member is unset.
            sb.Append("  AslOperatore: ").Append(AslOperatore).Append("\n");
            sb.Append("  CampagnaScreening: ").Append(CampagnaScreening).Append("\n");
            sb.Append("  CfAssistito: ").Append(CfAssistito).Append("\n");
            sb.Append("  CfMedicoTitolare: ").Append(CfMedicoTitolare).Append("\n");
            sb.Append("  ClientId: ").Append(ClientId).Append("\n");
            sb.Append("  DataEsecuzioneTestSierologico: ").Append(DataEsecuzioneTestSierologico).Append("\n");
            sb.Append("  DataEsitazioneTest: ").Append(DataEsitazioneTest).Append("\n");
            sb.Append("  DataInizioSintomi: ").Append(DataInizioSintomi).Append("\n");
            sb.Append("  DataPresumibileParto: ").Append(DataPresumibileParto).Append("\n");
            sb.Append("  IdUtenteRichiedente: ").Append(IdUtenteRichiedente).Append("\n");
            sb.Append("  Istituto: ").Append(Istituto).Append("\n");
            sb.Append("  NomeStruttura: ").Append(NomeStruttura).Append("\n");
            sb.Append("  Nrfe: ").Append(Nrfe).Append("\n");
            sb.Append("  OraEsitazioneTest: ").Append(OraEsitazioneTest).Append("\n");
            sb.Append("  OrarioTest: ").Append(OrarioTest).Append("\n");
            // The whole PdfReferto string is written out, so a large embedded report makes this
            // output as large as the report.
            sb.Append("  PdfReferto: ").Append(PdfReferto).Append("\n");
            sb.Append("  ProtocolloTransazione: ").Append(ProtocolloTransazione).Append("\n");
            // A non-nullable enum holding 0 is not a named member, so it prints as the digit 0
            // here.
            sb.Append("  Risultato: ").Append(Risultato).Append("\n");
            sb.Append("  Sintomatologia: ").Append(Sintomatologia).Append("\n");
            sb.Append("  Soggetto: ").Append(Soggetto).Append("\n");
            sb.Append("  SoggettoGravidanza: ").Append(SoggettoGravidanza).Append("\n");
            sb.Append("  SoggettoOperatore: ").Append(SoggettoOperatore).Append("\n");
            sb.Append("  Telefono: ").Append(Telefono).Append("\n");
            // The text output contains the patient and doctor tax codes and the phone number as
            // they stand, so anything that logs ToString records those values.
            sb.Append("  TipologiaTest: ").Append(TipologiaTest).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the JSON string presentation of the object
        /// </summary>
        /// <returns>JSON string presentation of the object</returns>
        public virtual string ToJson()
        {
            // Serialization uses the DataMember names, and EmitDefaultValue = false drops null
            // members. An optional member left unset therefore vanishes from the output instead of
            // appearing as null. Because of this attribute, a non-nullable enum that still holds 0
            // is also omitted.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Returns true if objects are equal
        /// </summary>
        /// <param name="input">Object to be compared</param>
        /// <returns>Boolean</returns>
        public override bool Equals(object input)
        {
            // Any object that is not an AntigeniciInput becomes null through "as" and therefore
            // compares as unequal. A subclass instance is still compared by these members.
            return this.Equals(input as AntigeniciInput);
        }

        /// <summary>
        /// Returns true if AntigeniciInput instances are equal
        /// </summary>
        /// <param name="input">Instance of AntigeniciInput to be compared</param>
        /// <returns>Boolean</returns>
        public bool Equals(AntigeniciInput input)
        {
            // A null argument is never equal. The check also stops the member comparisons below
            // from dereferencing null.
            if (input == null)
                return false;

            // Each member matches if both values are null, or if both are equal. The comparison is
            // ordinal and case-sensitive for strings, so "abc" and "ABC" differ. Every member
            // counts, PdfReferto included, so two records that differ only in the attached report
            // are unequal.
            return
                (
                    this.AslOperatore == input.AslOperatore ||
                    (this.AslOperatore != null && this.AslOperatore.Equals(input.AslOperatore))
                ) &&
                (
                    this.CampagnaScreening == input.CampagnaScreening ||
                    (this.CampagnaScreening != null && this.CampagnaScreening.Equals(input.CampagnaScreening))
                ) &&
                (
                    this.CfAssistito == input.CfAssistito ||
                    (this.CfAssistito != null && this.CfAssistito.Equals(input.CfAssistito))
                ) &&
                (
                    this.CfMedicoTitolare == input.CfMedicoTitolare ||
                    (this.CfMedicoTitolare != null && this.CfMedicoTitolare.Equals(input.CfMedicoTitolare))
                ) &&
                (
                    this.ClientId == input.ClientId ||
                    (this.ClientId != null && this.ClientId.Equals(input.ClientId))
                ) &&
                (
                    this.DataEsecuzioneTestSierologico == input.DataEsecuzioneTestSierologico ||
                    (this.DataEsecuzioneTestSierologico != null && this.DataEsecuzioneTestSierologico.Equals(input.DataEsecuzioneTestSierologico))
                ) &&
                (
                    this.DataEsitazioneTest == input.DataEsitazioneTest ||
                    (this.DataEsitazioneTest != null && this.DataEsitazioneTest.Equals(input.DataEsitazioneTest))
                ) &&
                (
                    this.DataInizioSintomi == input.DataInizioSintomi ||
                    (this.DataInizioSintomi != null && this.DataInizioSintomi.Equals(input.DataInizioSintomi))
                ) &&
                (
                    this.DataPresumibileParto == input.DataPresumibileParto ||
                    (this.DataPresumibileParto != null && this.DataPresumibileParto.Equals(input.DataPresumibileParto))
                ) &&
                (
                    this.IdUtenteRichiedente == input.IdUtenteRichiedente ||
                    (this.IdUtenteRichiedente != null && this.IdUtenteRichiedente.Equals(input.IdUtenteRichiedente))
                ) &&
                (
                    this.Istituto == input.Istituto ||
                    (this.Istituto != null && this.Istituto.Equals(input.Istituto))
                ) &&
                (
                    this.NomeStruttura == input.NomeStruttura ||
                    (this.NomeStruttura != null && this.NomeStruttura.Equals(input.NomeStruttura))
                ) &&
                (
                    this.Nrfe == input.Nrfe ||
                    (this.Nrfe != null && this.Nrfe.Equals(input.Nrfe))
                ) &&
                (
                    this.OraEsitazioneTest == input.OraEsitazioneTest ||
                    (this.OraEsitazioneTest != null && this.OraEsitazioneTest.Equals(input.OraEsitazioneTest))
                ) &&
                (
                    this.OrarioTest == input.OrarioTest ||
                    (this.OrarioTest != null && this.OrarioTest.Equals(input.OrarioTest))
                ) &&
                (
                    this.PdfReferto == input.PdfReferto ||
                    (this.PdfReferto != null && this.PdfReferto.Equals(input.PdfReferto))
                ) &&
                (
                    this.ProtocolloTransazione == input.ProtocolloTransazione ||
                    (this.ProtocolloTransazione != null && this.ProtocolloTransazione.Equals(input.ProtocolloTransazione))
                ) &&
                (
                    this.Risultato == input.Risultato ||
                    (this.Risultato != null && this.Risultato.Equals(input.Risultato))
                ) &&
                (
                    this.Sintomatologia == input.Sintomatologia ||
                    (this.Sintomatologia != null && this.Sintomatologia.Equals(input.Sintomatologia))
                ) &&
                (
                    this.Soggetto == input.Soggetto ||
                    (this.Soggetto != null && this.Soggetto.Equals(input.Soggetto))
                ) &&
                (
                    this.SoggettoGravidanza == input.SoggettoGravidanza ||
                    (this.SoggettoGravidanza != null && this.SoggettoGravidanza.Equals(input.SoggettoGravidanza))
                ) &&
                (
                    this.SoggettoOperatore == input.SoggettoOperatore ||
                    (this.SoggettoOperatore != null && this.SoggettoOperatore.Equals(input.SoggettoOperatore))
                ) &&
                (
                    this.Telefono == input.Telefono ||
                    (this.Telefono != null && this.Telefono.Equals(input.Telefono))
                ) &&
                (
                    this.TipologiaTest == input.TipologiaTest ||
                    (this.TipologiaTest != null && this.TipologiaTest.Equals(input.TipologiaTest))
                );
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            // The running product wraps on overflow instead of throwing, so very long strings or
            // many members cannot cause an error here.
            unchecked // Overflow is fine, just wrap
            {
                // The hash starts at 41, and each non-null member folds in as hash*59+memberHash.
                // For example, with only CfAssistito set to a string whose hash is h, the result
                // is 41*59+h = 2419+h.
                int hashCode = 41;
                // Null members are skipped entirely rather than contributing a fixed value. Two
                // instances that differ only in which optional member is null can therefore still
                // collide, while equal instances always hash the same.
                if (this.AslOperatore != null)
                    hashCode = hashCode * 59 + this.AslOperatore.GetHashCode();
                if (this.CampagnaScreening != null)
                    hashCode = hashCode * 59 + this.CampagnaScreening.GetHashCode();
                if (this.CfAssistito != null)
                    hashCode = hashCode * 59 + this.CfAssistito.GetHashCode();
                if (this.CfMedicoTitolare != null)
                    hashCode = hashCode * 59 + this.CfMedicoTitolare.GetHashCode();
                if (this.ClientId != null)
                    hashCode = hashCode * 59 + this.ClientId.GetHashCode();
                if (this.DataEsecuzioneTestSierologico != null)
                    hashCode = hashCode * 59 + this.DataEsecuzioneTestSierologico.GetHashCode();
                if (this.DataEsitazioneTest != null)
                    hashCode = hashCode * 59 + this.DataEsitazioneTest.GetHashCode();
                if (this.DataInizioSintomi != null)
                    hashCode = hashCode * 59 + this.DataInizioSintomi.GetHashCode();
                if (this.DataPresumibileParto != null)
                    hashCode = hashCode * 59 + this.DataPresumibileParto.GetHashCode();
                if (this.IdUtenteRichiedente != null)
                    hashCode = hashCode * 59 + this.IdUtenteRichiedente.GetHashCode();
                if (this.Istituto != null)
                    hashCode = hashCode * 59 + this.Istituto.GetHashCode();
                if (this.NomeStruttura != null)
                    hashCode = hashCode * 59 + this.NomeStruttura.GetHashCode();
                if (this.Nrfe != null)
                    hashCode = hashCode * 59 + this.Nrfe.GetHashCode();
                if (this.OraEsitazioneTest != null)
                    hashCode = hashCode * 59 + this.OraEsitazioneTest.GetHashCode();
                if (this.OrarioTest != null)
                    hashCode = hashCode * 59 + this.OrarioTest.GetHashCode();
                if (this.PdfReferto != null)
                    hashCode = hashCode * 59 + this.PdfReferto.GetHashCode();
                if (this.ProtocolloTransazione != null)
                    hashCode = hashCode * 59 + this.ProtocolloTransazione.GetHashCode();
                // Risultato and SoggettoOperatore are value types, so this null test always passes
                // and both are always mixed into the hash.
                if (this.Risultato != null)
                    hashCode = hashCode * 59 + this.Risultato.GetHashCode();
                if (this.Sintomatologia != null)
                    hashCode = hashCode * 59 + this.Sintomatologia.GetHashCode();
                if (this.Soggetto != null)
                    hashCode = hashCode * 59 + this.Soggetto.GetHashCode();
                if (this.SoggettoGravidanza != null)
                    hashCode = hashCode * 59 + this.SoggettoGravidanza.GetHashCode();
                // The check never fails for a non-nullable enum, so 0 and every valid code all
                // contribute their own hash.
                if (this.SoggettoOperatore != null)
                    hashCode = hashCode * 59 + this.SoggettoOperatore.GetHashCode();
                if (this.Telefono != null)
                    hashCode = hashCode * 59 + this.Telefono.GetHashCode();
                // The hash reads the same members as Equals, and any change to one must be matched
                // in the other, or equal instances could land in different dictionary buckets.
                if (this.TipologiaTest != null)
                    hashCode = hashCode * 59 + this.TipologiaTest.GetHashCode();
                // The result depends on mutable properties. Changing a member after the instance
                // is placed in a HashSet or used as a dictionary key makes it unreachable there.
                return hashCode;
            }
        }

        /// <summary>
        /// To validate all properties of the instance
        /// </summary>
        /// <param name="validationContext">Validation context</param>
        /// <returns>Validation Result</returns>
        IEnumerable<System.ComponentModel.DataAnnotations.ValidationResult> IValidatableObject.Validate(ValidationContext validationContext)
        {
            // Validation adds no rules of its own and yields an empty sequence, so every instance
            // passes here. The required-field checks exist only in the public constructor, and the
            // setters and JSON binding through the protected constructor skip them.
            yield break;
        }
    }
}

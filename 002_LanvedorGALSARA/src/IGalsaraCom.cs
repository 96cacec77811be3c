/*
 * Declares the dual COM interface, with a fixed GUID, through which the host reaches the
 * vaccination registry calls: sending, changing and deleting a dose, checking pending sends, and
 * fetching certificates, vaccination history, lots and vaccine associations by AIC code.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanvedor.GALSARA
{
    /// <summary>
    /// The COM interface of <see cref="VaccinazioniGALSARA"/> (ProgId GalsaraCom): the public methods
    /// that take and return plain values, called by the host on its vaccination events.
    /// </summary>
    [ComVisible(true)]
    [Guid("6F0B7C52-3D1A-4E8B-9A55-2C4D7E1B9F30")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGalsaraCom
    {
        /// <summary>
        /// The example host treats a reply that is neither "OK" nor starts with "[" as the registry
        /// id and stores it on the dose.
        /// </summary>
        string InvioVaccinazione(string xml, string username, string password);
        bool VerificaStatoInvio(string idUser);
        string ModificaVaccinazioneCore(string idEsterno, string codizioneRischioVaccinazione, string categoriaRischioVaccinazione, string pregresso_covid, string lotto, string luogoSomministrazione, string sitoInoculo, string viaSomm, string gravidanza, string dataPrimoTampone, string cfPaziente, DateTime dataScadenzaLotto, string unitaErogatrice, string nomeCommerciale, string username, string password);
        /// <summary>
        /// The example host passes the same event XML that it builds for a send.
        /// </summary>
        string CancellaVaccinazione(string xml, string username, string password);
        bool CancellaVaccinazioneCore(string username, string password, string idEsterno, string cfPaziente, string unitaErogatrice, string codiceUSL);
        /// <summary>
        /// The example host decodes the reply as Base64 and then as UTF-8 text.
        /// </summary>
        string CertificatoVaccinale(string cfPaziente, string unitaErogatrice, string username, string password);
        string RecuperoDatiVaccinali(string cfPaziente, string codiceErogatoreMedico, string username, string password);
        /// <summary>
        /// The example host passes null for codiceMwVaccino when no vaccine code is given.
        /// </summary>
        string GetLotti(string codiceUsl, string aic, string codiceMwVaccino, string username, string password);
        string GetAssociazioneVaccinale(string codiceAicFarmaco);
        bool IsVaccinoInviabile(string codiceAicFarmaco);
    }
}

/*
 * Declares the COM-visible configuration a host passes to the client module without user input. It
 * covers server and AIS identity, credentials, form scaling, help location, a critical-exception
 * resolver and details attached to critical-exception reports. ToXml and FillFromXml save and
 * restore this state, and GetXmlPersistor exposes the XML persistor. The interface itself performs
 * no checks, so the required fields and ranges given in its attributes are left to
 * implementations.
 */
using ERepository.ErrorHandling;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace ERepository
{
    [Description("Obsahuje konfiguráciu klientskej časti modulu, ktorú nenastavuje používateľ.")]
    [ComVisible(true)]
    [Guid("E53EE549-D777-449B-B832-0D654D159534")]
    public interface IInitParams
    {
        string ServerName
        {
            [Description("Sieťový názov VALVIVEX servera. Ak nie je zadané, použije sa localhost.")]
            get; set;
        }

        /// <summary>
        /// AisType and AisUrl are both required, whatever credential mode is chosen.
        /// </summary>
        string AisType
        {
            [Description("Typ AIS, napríklad MEDICUS, AMICUS. Povinné.")]
            get; set;
        }

        string AisUrl
        {
            [Description("Identifikátor servera/databázy AIS, napríklad mssql://localhost/Dentist32/Dentist32_ostra. Povinné.")]
            get; set;
        }

        /// <summary>
        /// Only half of the credential pair, because the password is supplied separately through
        /// SetPassword.
        /// </summary>
        string Username
        {
            [Description("Meno používateľa pre autentizáciu. Povinné buď Username a Password, alebo UseDefaultCredentials = true.")]
            get; set;
        }

        /// <summary>
        /// The interface has no getter for the password, so callers cannot read it back through
        /// this interface once it is set.
        /// </summary>
        [Description("Nastaví heslo používateľa pre autentizáciu. Povinné buď Username a Password, alebo UseDefaultCredentials = true. Pre uloženie sa použije SecureString.")]
        void SetPassword(string value);

        /// <summary>
        /// When true, neither Username nor the password is needed. When false, both must be
        /// supplied.
        /// </summary>
        bool UseDefaultCredentials
        {
            [Description("Ak je true, pre autentizáciu sa použije Windows účet používateľa. Vtedy nie sú vyžadované Username a Password.")]
            get; set;
        }

        /// <summary>
        /// The int type does not reject values such as 50 or 200, so staying within 60 to 160 is up
        /// to the caller or the implementation.
        /// </summary>
        int FormScalingFactor
        {
            [Description("Škálovací faktor pre formuláre modulu. Ak sa nezadá, použije sa default hodnota 100. Povolené hodnoty od 60 do 160.")]
            get; set;
        }

        string DefaultHelpUrl
        {
            [Description("Cesta k súboru s nápovedou. Ak sa nezadá, nebude fungovať nápoveda k modulu.")]
            get; set;
        }
        
        /// <summary>
        /// Can be left unset, in which case a default resolver is used.
        /// </summary>
        VALVIVEX.Tools.ICriticalExceptionResolver CriticalExceptionResolver
        {
            [Description("Resolver pre kritické výnimky. Ak sa nezadá, použije sa default resolver.")]
            get; set;
        }

        /// <summary>
        /// The six properties from EmployeeName to ProductVersion serve only critical-exception
        /// reports and play no part in connecting or authenticating.
        /// </summary>
        string EmployeeName
        {
            [Description("Ľudsky čitateľné meno používateľa (lekára), napríklad MUDr. Peter Horváth. Pre potreby odoslania v kritickej výnimke.")]
            get; set;
        }

        string EmployeeEmail
        {
            [Description("E-mail používateľa (lekára), napríklad horvath@mail.example. Pre potreby odoslania v kritickej výnimke.")]
            get; set;
        }

        string HcpCode
        {
            [Description("IČZ zariadenia. Pre potreby odoslania v kritickej výnimke.")]
            get; set;
        }

        string LicenceSerial
        {
            [Description("Sériové číslo licencie AIS. Pre potreby odoslania v kritickej výnimke.")]
            get; set;
        }

        string ProductName
        {
            [Description("Názov AIS. Pre potreby odoslania v kritickej výnimke.")]
            get; set;
        }

        string ProductVersion
        {
            [Description("Verzia AIS. Pre potreby odoslania v kritickej výnimke.")]
            get; set;
        }


        /// <summary>
        /// Pairs with FillFromXml, so the XML produced here is the input that restores the same
        /// state.
        /// </summary>
        [Description("Uloží stav objektu do XML. Vráti XML so stavom objektu.")]
        string ToXml();

        [Description("Naplní objekt z XML.")]
        void FillFromXml([Description("XML s uloženým stavom objektu.")] string xml);

        [Description("Vráti XML perzistor")]
        VALVIVEX.Tools.XML.IXmlPersist GetXmlPersistor();
    }
}

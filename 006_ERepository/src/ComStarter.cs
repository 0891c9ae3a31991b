using VALVIVEX.Tools;
using VALVIVEX.Tools.ComTypes;
using VALVIVEX.Tools.Exceptions;
using VALVIVEX.Tools.Helpers;
using VALVIVEX.Tools.UI;
using ERepository.ErrorHandling;
using ERepository.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ERepository
{
    #region COM typy

    /// <summary>
    /// Rozhraní třídy pro COM, která pouze vyvolává metody vlastní třídy Starter,
    /// ale je zde implementováno řešení výjimek pro automatgizaci a může
    /// být zde logováno. Oproti třídě Starter je zde implemetnováno
    /// zpracování výjimek, vyžadované pro používání v automatizaci.
    /// </summary>
    [Guid("AC95B0FC-CDBD-4E11-BAAB-9ECB07EC19A4")]
    // GUID for the managed class for COM clients.
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Description("Main entry point to module for COM clients. Moreover, " +
        "compared to the class Starter it has implemented exception handling " +
        "and logging.")]
    public sealed class ComStarter : IComStarter
    {
        /// <summary>
        /// Zajišťuje výpis řídících hlášek pomocí třídy Trace.
        /// </summary>
        private static readonly BooleanSwitch ssIntf = new BooleanSwitch(
            typeof(ComStarter).Name.ToLowerInvariant(),
            "Protokoluje rozhrani " + typeof(ComStarter).ToString(), "1");

        /// <summary>
        /// A reference to the implementing class.
        /// </summary>
        private Starter inner;
        [ThreadStatic]
        private Exception _lastException;
        private InitializeDocW initializeXml;
        /// <summary>
        /// Only ID Uzivatele from COM login() function embedded into WF.
        /// </summary>
        private string userId;

        #region construction, initialisation

        /// <summary>
        /// Provádí inicializační činnosti třídy. Předpokládá se pouze jedna
        /// instance třídy v procesu.
        /// </summary>
        public ComStarter()
        {
            try
            {
                // Settings are read from the inner Starter, so it must exist before
                // AutoShowExceptions is taken from them.
                inner = new Starter();
                AutoShowExceptions = inner.Settings.AutoShowExceptions;
                var blacklist = new BlackBoxTraceListener("blacklist");
                // The listener is added only when no equal listener is already registered, so
                // repeated construction does not log twice.
                if (!Trace.Listeners.Contains(blacklist))
                    Trace.Listeners.Add(blacklist);
            }
            catch(Exception ex)
            {
                // Handle 0 is used because no owner window is known yet during construction.
                ProcessException(0, ex);
                throw;
            }
        }

        /// <summary>
        /// Prevezme informace z XML initialize dokumentu AIS do privátní proměnné.
        /// Následně v UpdateParameters tyto info vkládáme do stringu pars.
        /// </summary>
        /// <param name="initializeDoc">XML s inicializačními parametry
        /// vkládaný klientem. Schéma ais-client-initialize-1.1.xsd.</param>
        public void Initialize(XmlElement initializeDoc)
        {
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|+Initialize|{DateTime.Now.ToString("o")}|{(initializeDoc != null ? initializeDoc.OuterXml : "null")}");
                //data are in private variable
                initializeXml = new InitializeDocW(initializeDoc);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|-Initialize|{DateTime.Now.ToString("o")}");
            }
            catch(Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        private void UpdateParameters(IInitParams pars)
        {
            Trace.WriteLineIf(ssIntf.Enabled,
                $"[{ssIntf.DisplayName}]|+UpdateParameters|{DateTime.Now.ToString("o")}|{pars.AisType}|{pars.AisUrl}|{pars.ServerName}|{pars.Username}|{pars.LicenceSerial}");
            // Client overrides apply only after Initialize has been called and only when its AIS
            // type is "PCDOKTOR". For any other type, the caller's parameters stay as they are.
            if (initializeXml != null)
            {
                if("PCDOKTOR" == initializeXml.AisType)
                {
                    //WF volal Login
                    if (!string.IsNullOrWhiteSpace(userId))
                    {
                        // The user id from Login replaces the username only when Login stored a
                        // non-blank value. Each field below is likewise overwritten only when the
                        // initialize document supplies a non-blank value.
                        pars.Username = userId;
                    }
                    if (!string.IsNullOrWhiteSpace(initializeXml.AisType))
                    {
                        pars.AisType = initializeXml.AisType;
                    }
                    if (!string.IsNullOrWhiteSpace(initializeXml.AisUrl))
                    {
                        pars.AisUrl = initializeXml.AisUrl;
                    }
                    if (!string.IsNullOrWhiteSpace(initializeXml.ServerName))
                    {
                        pars.ServerName = initializeXml.ServerName;
                    }
                    if (!string.IsNullOrWhiteSpace(initializeXml.Serial))
                    {
                        pars.LicenceSerial = initializeXml.Serial;
                    }
                }
            }
            Trace.WriteLineIf(ssIntf.Enabled,
                $"[{ssIntf.DisplayName}]|-UpdateParameters|{DateTime.Now.ToString("o")}|{pars.AisType}|{pars.AisUrl}|{pars.ServerName}|{pars.Username}|{pars.LicenceSerial}");

        }

        public void Login(string userId)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|+Login|{DateTime.Now.ToString("o")}|{userId}");
                // Only stores the id; it takes effect at the next Init through UpdateParameters.
                this.userId = userId;
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|-Login|{DateTime.Now.ToString("o")}|{userId}");
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        /// <summary>
        /// Zapfne nebo vypne moznost automaticke reakce na vyjimky.
        /// </summary>
        /// <remarks>
        /// Podporovano jen pri COM instaci.
        /// </remarks>
        public bool AutoShowExceptions { get; set; }


        /// <summary>
        /// Vrátí výjimku z posledního volání funkce třídy COM.
        /// </summary>
        /// <remarks>
        /// Výjimka se generuje i pokud je <see cref="AutoShowExceptions"/>
        /// rovno <b>true</b>.
        /// </remarks>
        /// <returns>Výjimka z posledního volání funkce třídy. Pokud žádná
        /// nenastala, tak <b>null</b>.</returns>
        public Exception GetLastException()
        {
            return _lastException;
        }

        public ErrorHandling.ErrorCodes GetLastErrorCode()
        {
            return GetErrorCode(_lastException);
        }

        #endregion

        #region metody simulující aktivační model

        /// <summary>
        /// Vrací inicializační objekt s položkami shodnými s aktuální inicializací komponenty. 
        /// </summary>
        /// <returns>Inicializační objekt. <br />
        /// V případě chyby lze získat chybové číslo funkcí GetLastErrorCode a chybový popis funkcí GetLastException.</returns>
        /// <remarks>
        /// Z důvodu mimo prostředí .NET si tato metoda nepamatuje InitParams objekt jako prostorovou (prostorem .NET) proměnnou.
        /// </remarks>
        public IInitParams CreateEmptyInitParams()
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, string.Format("[{0}]|{1:o}|+CreateEmptyInitParams", ssIntf.DisplayName, DateTime.Now));
                InitParams res = new InitParams();
                Trace.WriteLineIf(ssIntf.Enabled, string.Format("[{0}]|{1:o}|-CreateEmptyInitParams|{2}", ssIntf.DisplayName, DateTime.Now, res));
                return res;

            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }


        /// <summary>
        /// Provádí inicializaci připojení ke komponentě,
        /// nastavuje parametry spojení ke službě, uživatele apod.
        /// </summary>
        /// <param name="pars">Inicializační parametry.</param>
        public void Init(IInitParams pars)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+Init|{pars}");
                // The parameters from Initialize/Login are merged into pars before the inner
                // component is initialised. Initialize and Login must therefore come before Init
                // to take effect.
                UpdateParameters(pars);
                // The cast requires the concrete InitParams object, such as the one
                // CreateEmptyInitParams returns. Any other implementation of the interface throws
                // InvalidCastException.
                inner.Initialize((InitParams)pars);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-Init");
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        /// <summary>
        /// Zkušební funkce pro ovšení funkčnosti služby.
        /// </summary>
        /// <param name="text">Zpráva, která bude do služby pro test odeslána.</param>
        /// <returns>Test řetězec obsahující text vložený klientem a doplněný textem z komponenty.</returns>
        public string Test(string text)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+Test|{text}");
                string res = inner.Test(text);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-Test");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        #endregion

        #region Prace se soubory v DMS

        /// <summary>
        /// Vytvoří prázdný datový kontejner pro vytvoření 
        /// nového souboru.
        /// </summary>
        /// <returns>Datový kontejner pro vytvoření 
        /// nového souboru, nebo <b>null</b> v případě chyby.</returns>
        public IFileNewMetadata CreateEmptyMetadata()
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+CreateEmptyMetadata");
                FileNewMetadata res = new FileNewMetadata();
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-CreateEmptyMetadata|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        /// <summary>
        /// Zobrazí okno pro přidání souboru do DMS, 
        /// které provede všechn zbývající
        /// kroky pro přidání souboru do DMS.
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení 
        /// formuláře, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="metadata">Metadata souboru, které je třeba nastavit ještě před
        /// vytvořením souboru.</param>
        /// <param name="content">Sekvenční stream objekt, ze kterého se načítají data, která 
        /// mají být součástí uloženého souboru.</param>
        /// <param name="thumbnailSize">Velikost obrázku náhledu.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <returns>Vlastnosti souboru , nebo <b>null</b> v případě chyby <br />
        /// pokud datum zadané uživatelem byl do budoucnosti oproti času na serveru, 
        /// pak datum = now</returns>
        /// <remarks>
        /// <b>Pozor:</b> v případě dlouhého běhu funkce (v závislosti na rychlosti vytváření náhledu, 
        /// na velikosti content a na uiShowDelayMs) může dojít k tomu, že se okno načítání zobrazí 
        /// až po vytvoření souboru.
        /// </remarks>
        public IFileMetadata AddFile(Int32 hwndOwner, String repository, IFileNewMetadata metadata, IStream content,
            Int32 thumbnailSize, Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+AddFile|{hwndOwner}|{repository}|{metadata}|{content}|{thumbnailSize}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                // The COM IStream is wrapped for the inner component. The delay is converted from
                // milliseconds, so 1500 becomes 1.5 s.
                FileMetadata res = inner.AddFile(dlgOwner, repository, (FileNewMetadata)metadata,
                    new DataStreamFromComStream(content), thumbnailSize, TimeSpan.FromMilliseconds(uiShowDelayMs),
                    allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-AddFile|{res}");
                return res;
            }
            catch (Exception ex)
            {
                // The owner handle is passed on so that an automatic error dialog is parented to
                // the caller's window.
                ProcessException(hwndOwner, ex);
                throw;
            }
        }

        /// <summary>
        /// Přidá soubor do DMS načtením obsahu z lokálního souboru.
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="metadata">Metadata souboru, které je třeba nastavit ještě před
        /// vytvořením souboru.</param>
        /// <param name="localFilePath">Cesta k lokálnímu souboru, jehož obsah 
        /// bude do ERepository načten.</param>
        /// <param name="thumbnailSize">Velikost obrázku náhledu.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <returns>Vlastnosti souboru , nebo <b>null</b> v případě chyby.</returns>
        /// <remarks>
        /// <b>Pozor:</b> v případě dlouhého běhu funkce (v závislosti na rychlosti vytváření náhledu, 
        /// na velikosti content a na uiShowDelayMs) může dojít k tomu, že se okno načítání zobrazí 
        /// až po vytvoření souboru.
        /// </remarks>
        public IFileMetadata AddFileFromLocalFile(Int32 hwndOwner, String repository, IFileNewMetadata metadata,
            String localFilePath, Int32 thumbnailSize, Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+AddFileFromLocalFile|{hwndOwner}|{repository}|{metadata}|{localFilePath}|{thumbnailSize}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                FileMetadata res = inner.AddFileFromLocalFile(dlgOwner, repository, (FileNewMetadata)metadata,
                    localFilePath, thumbnailSize, TimeSpan.FromMilliseconds(uiShowDelayMs), allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-AddFileFromLocalFile|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(hwndOwner, ex);
                throw;
            }
        }

        /// <summary>
        /// Aktualizuje obsah daného souboru v DMS pomocí dat czkaných ze streamu. 
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <param name="content">Stream, ze kterého se mají načíst nové 
        /// binární data.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <remarks>
        /// <b>Pozor:</b> v případě dlouhého běhu funkce (v závislosti na rychlosti vytváření náhledu, 
        /// na velikosti content a na uiShowDelayMs) může dojít k tomu, že se okno načítání zobrazí 
        /// až po vytvoření souboru.
        /// </remarks>
        public void UpdateFileContent(Int32 hwndOwner, String repository, String fileID, IStream content,
            Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+UpdateFileContent|{hwndOwner}|{repository}|{fileID}|{content}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                inner.UpdateFileContent(dlgOwner, repository, fileID, new DataStreamFromComStream(content),
                    TimeSpan.FromMilliseconds(uiShowDelayMs), allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-UpdateFileContent");
            }
            catch (Exception ex)
            {
                ProcessException(hwndOwner, ex);
                throw;
            }
        }

        /// <summary>
        /// Aktualizuje obsah daného souboru v DMS s použítím obsahu
        /// zadaného soububoru. 
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <param name="localFilePath">Cesta k lokálnímu souboru, jehož obsah 
        /// bude do ERepository načten.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <remarks>
        /// <b>Pozor:</b> v případě dlouhého běhu funkce (v závislosti na rychlosti vytváření náhledu, 
        /// na velikosti content a na uiShowDelayMs) může dojít k tomu, že se okno načítání zobrazí 
        /// až po vytvoření souboru.
        /// </remarks>
        public void UpdateFileContentFromLocalFile(Int32 hwndOwner, String repository, String fileID,
            String localFilePath, Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+UpdateFileContentFromLocalFile|{hwndOwner}|{repository}|{fileID}|{localFilePath}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                inner.UpdateFileContentFromLocalFile(dlgOwner, repository, fileID, localFilePath,
                    TimeSpan.FromMilliseconds(uiShowDelayMs), allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-UpdateFileContentFromLocalFile");
            }
            catch (Exception ex)
            {
                ProcessException(hwndOwner, ex);
                throw;
            }
        }

        /// <summary>
        /// Editace metadat bez provedení kompletně nového souboru.
        /// </summary>
        /// <param name="metadata">Kompletní metadata určená k uložení.</param>
        /// <remarks>V případě, že dojde k chybě, je vyvolána výjimka, kterou lze
        /// později získat funkcí GetLastException.</remarks>
        public void UpdateFileMetadata(IFileMetadata metadata)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+UpdateFileMetadata|{metadata}");
                inner.UpdateFileMetadata((FileMetadata)metadata);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-UpdateFileMetadata");
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }


        /// <summary>
        /// Aktualizuje daný soubor v DMS - metadata + obsah.
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <param name="metadata">Nová metadata souboru.</param>
        /// <param name="content">Stream, ze kterého se mají načíst nové 
        /// binární data.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <remarks>
        /// <b>Pozor:</b> v případě dlouhého běhu funkce (v závislosti na rychlosti vytváření náhledu, 
        /// na velikosti content a na uiShowDelayMs) může dojít k tomu, že se okno načítání zobrazí 
        /// až po vytvoření souboru.
        /// </remarks>
        public void UpdateFile(Int32 hwndOwner, String repository, String fileID, IFileMetadata metadata,
            IStream content, Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+UpdateFile|{hwndOwner}|{repository}|{fileID}|{metadata}|{content}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                // Without a stream only the metadata are updated.
                inner.UpdateFile(dlgOwner, repository, fileID, (FileMetadata)metadata, 
                    content == null ? null : new DataStreamFromComStream(content), TimeSpan.FromMilliseconds(uiShowDelayMs), 
                    allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-UpdateFile");
            }
            catch (Exception ex)
            {
                ProcessException(hwndOwner, ex);
                throw;
            }
        }

        /// <summary>
        /// Aktualizuje daný soubor v DMS - metadata + obsah.
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <param name="metadata">Nová metadata souboru.</param>
        /// <param name="localFilePath">Cesta k lokálnímu souboru, jehož obsah 
        /// bude do ERepository načten.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <remarks>
        /// <b>Pozor:</b> v případě dlouhého běhu funkce (v závislosti na rychlosti vytváření náhledu, 
        /// na velikosti content a na uiShowDelayMs) může dojít k tomu, že se okno načítání zobrazí 
        /// až po vytvoření souboru.
        /// </remarks>
        public void UpdateFileFromLocalFile(Int32 hwndOwner, String repository, String fileID, IFileMetadata metadata,
            String localFilePath, Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+UpdateFileFromLocalFile|{hwndOwner}|{repository}|{fileID}|{metadata}|{localFilePath}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                inner.UpdateFileFromLocalFile(dlgOwner, repository, fileID, (FileMetadata)metadata,
                    localFilePath, TimeSpan.FromMilliseconds(uiShowDelayMs), allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-UpdateFileFromLocalFile");
            }
            catch (Exception ex)
            {
                ProcessException(hwndOwner, ex);
                throw;
            }
        }

        /// <summary>
        /// Nahraje obsah zadaného souboru v DMS. 
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <param name="content">Sekvenční stream, do kterého budou zapsána načtená data.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <returns><b>true</b> pokud byl soubor úspěšně načten, <b>false</b> v opačném případě.</returns>
        public bool LoadFileContent(Int32 hwndOwner, String repository, String fileID, IStream content,
            Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+LoadFileContent|{hwndOwner}|{repository}|{fileID}|{content}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                Boolean res = inner.LoadFileContent(dlgOwner, repository, fileID, 
                    new DataStreamFromComStream(content), TimeSpan.FromMilliseconds(uiShowDelayMs), allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-LoadFileContent|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(hwndOwner, ex);
                throw;
            }
        }

        /// <summary>
        /// Nahraje obsah zadaného souboru v DMS. 
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <param name="localFilePath">Cesta, kde chceme daný daný soubor uložit.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <returns><b>true</b> pokud byl soubor úspěšně načten, <b>false</b> v opačném případě.</returns>
        public bool LoadFileContentToLocalFile(Int32 hwndOwner, String repository, String fileID,
            String localFilePath, Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+LoadFileContentToLocalFile|{hwndOwner}|{repository}|{fileID}|{localFilePath}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                Boolean res = inner.LoadFileContentToLocalFile(dlgOwner, repository, fileID, localFilePath,
                    TimeSpan.FromMilliseconds(uiShowDelayMs), allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-LoadFileContentToLocalFile|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(hwndOwner, ex);
                throw;
            }
        }

        /// <summary>
        /// Stáhne zvolený soubor na lokální disk, nevkládá do něj žádný prompt.
        /// </summary>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <param name="localFilePath">Cesta, kde chceme daný soubor uložit.</param>
        /// <returns><b>true</b> pokud byl soubor úspěšně načten, <b>false</b> v opačném případě.</returns>
        public bool LoadFileContentToLocalFileNonVisual(String repository, String fileID, String localFilePath)
        {
            // Unlike the other members, this one does not clear or record the last error and shows
            // no dialog. An exception goes straight to the COM caller.
            Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+" +
                $"LoadFileContentToLocalFileNonVisual|{repository}|{fileID}|{localFilePath}");

            bool res = inner.LoadFileContentToLocalFileNonVisual(repository, fileID, localFilePath);
            
            Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-" +
                $"LoadFileContentToLocalFileNonVisual|{res}");

            return res;
        }

        /// <summary>
        /// Načte metadata souboru.
        /// </summary>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <param name="thumbnailSize">Velikost obrázku náhledu.</param>
        /// <returns>Datový kontejner pro vytvoření 
        /// nového souboru nebo existujícího souboru, nebo <b>null</b> v případě chyby.</returns>
        public IFileMetadata LoadFileMetadata(String repository, String fileID, Int32 thumbnailSize)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+LoadFileMetadata|{repository}|{fileID}|{thumbnailSize}");
                FileMetadata res = inner.LoadFileMetadata(repository, fileID, thumbnailSize);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-LoadFileMetadata|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        /// <summary>
        /// Smaže požadovaný soubor.
        /// </summary>
        /// <param name="repository">Název repository (aplikačního úložiště 
        /// v rámci Folder Listu), commonSpace pro veřejný obsah, 
        /// commonSpaceUsers pro obsah přiřazený uživateli.</param>
        /// <param name="fileID">ID souboru.</param>
        /// <returns><b>true</b> pokud byl soubor úspěšně smazán, <b>false</b> v opačném případě.</returns>
        public bool DeleteFile(String repository, String fileID)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+DeleteFile|{repository}|{fileID}");
                Boolean res = inner.DeleteFile(repository, fileID);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-DeleteFile|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        #endregion

        #region Vyhledávání souborů

        /// <summary>
        /// Vytvoří prázdný filtr pro listování souborů.
        /// </summary>
        /// <returns>Filtr pro listování souborů, nebo <b>null</b> 
        /// v případě chyby.</returns>
        public IMetadataFilter CreateEmptyMetadataFilter()
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+CreateEmptyMetadataFilter");
                MetadataFilter res = new MetadataFilter();
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-CreateEmptyMetadataFilter|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }


        /// <summary>
        /// Vrací celý seznam souborů podle zadaného filtru. 
        /// </summary>
        /// <param name="filter">Filtr pro listování souborů.</param>
        /// <param name="thumbnailSize">Velikost obrázku náhledu.</param>
        /// <returns>Seznam všech souborů odpovídajících zadanému filtru, nebo <b>null</b> 
        /// v případě chyby.</returns>
        public IFileMetadataList ListFileMetadata(IMetadataFilter filter, Int32 thumbnailSize)
        {
            ResetLastError();
            try
            {
                // The filter is logged through a safe cast, so a foreign filter type logs empty
                // here. The cast on the next line then throws for it.
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+ListFileMetadata|{(filter as MetadataFilter)?.DebuggerDisplay}|{thumbnailSize}");
                FileMetadata[] existing = inner.ListFileMetadata((MetadataFilter)filter, thumbnailSize);
                // The total equals the number of items returned, because the unpaged list is
                // complete.
                FileMetadataList res = new FileMetadataList(existing, existing.Length);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-ListFileMetadata|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        /// <summary>
        /// Vrací podmnožinu seznamu souborů podle zadaného filtru a stránkovaní. 
        /// </summary>
        /// <param name="filter">Filtr pro listování souborů.</param>
        /// <param name="sort">Pole názvů atributů a  pole indikátorů směru řazení(ASK.DESC) </param>
        /// <param name="offset">Začátek intervalu v celkovém seznamu.</param>
        /// <param name="length">Délka intervalu.</param>
        /// <param name="thumbnailSize">Velikost obrázku náhledu.</param>
        /// <returns>Seznam všech souborů odpovídajících zadanému filtru, nebo <b>null</b> 
        /// v případě chyby.</returns>
        public IFileMetadataList ListFileMetadataPaged(IMetadataFilter filter, ISort sort, int offset, int length, int thumbnailSize)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+ListFileMetadataPaged|{(filter as MetadataFilter)?.DebuggerDisplay}|{sort}|{offset}|{length}|{thumbnailSize}");
                int total;
                // The total comes back through the out parameter and counts every match of the
                // filter, not only the requested page of offset/length items.
                FileMetadataList res = new FileMetadataList(inner.ListFileMetadataPaged((MetadataFilter)filter,
                    ((Sort)sort).GetDescriptors(), offset, length, out total, thumbnailSize)
                    , total);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-ListFileMetadataPaged|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        #endregion

        #region Otevírání dokumentů

        /// <summary>
        /// Otevře dokument v programu asociovaném s jeho příponou.
        /// </summary>
        /// <param name="fileName">Cesta k otevíranému souboru.</param>
        /// <param name="allowSelectApp">Povolí výběr aplikace pro otevření.</param>
        /// <param name="allowDangerousExtensions">Povolí otevření souborů s nebezpečnou příponou.</param>
        public void OpenDocumentWithAssociatedProgram(string fileName, bool allowSelectApp, bool allowDangerousExtensions)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+OpenDocumentWithAssociatedProgram|{fileName}|{allowSelectApp}|{allowDangerousExtensions}");
                inner.OpenDocumentWithAssociatedProgram(fileName, allowSelectApp, allowDangerousExtensions);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-OpenDocumentWithAssociatedProgram");
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        #endregion

        #region Zálohování

        /// <summary>
        /// Otevře dialog zálohování později nebo automaticky.
        /// Tento dialog slouží k vytvoření zálohy později nebo
        /// automaticky v okamžiku zobrazení.
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="targetPath">Cílová cesta, kam se mají zálohované
        /// soubory nakopírovat v případě lokální zálohy. U zálohování do 
        /// AWS S3 tento parametr nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště v rámci 
        /// Folder Listu), které chceme zálohovat.</param>
        /// <param name="diffFrom">Datum a čas rozdílové zálohy. 
        /// Pokud je nastaveno na datum 0 literálu OLE Automation, pak 
        /// se provede plná záloha.</param>
        /// <param name="overwrite">Jestliže není v cíli aktuální záloha 
        /// (metadata.xml soubor neexistuje), pak typ zálohy = TotalOverwrite.
        /// <br />
        /// Jestliže je v cíli aktuální záloha, pak je parametr <paramref name="overwrite"/> 
        /// ignorován: <br />
        /// true - je prováděna plná záloha. <br />
        /// false - je prováděna rozdílová záloha.
        /// </param>
        /// <param name="logFile">Cesta k logovacímu souboru, který se během zálohování naplní. Pokud
        /// je nastaven na NULL nebo je to prázdný string, je log data z TraceListeners zapsána
        /// pouze na výstup konzole.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.
        /// </param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".
        /// </param>
        /// <returns>0 pokud bylo zálohování ukončeno bez chyby, 
        /// <br />
        /// -1 tato hodnota nemuže být vrácena
        /// <br />
        /// -2 uzivatel zastavil, 
        /// <br />
        /// -3 selhalo
        /// <br />
        /// -4 soubor pro ERepository Log File nelze vytvorit.
        /// </returns>
        public int CreateBackup(Int32 hwndOwner, String targetPath, String repository, DateTime diffFrom,
            Boolean overwrite, String logFile, Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+CreateBackup|{hwndOwner}|{targetPath}|{repository}|{diffFrom}|{overwrite}|{logFile}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                // OLE Automation date 0 is the COM caller's way of saying "no date", which is
                // mapped to null and means a full backup. Any other value is passed on as the
                // differential start.
                DateTime? diffFromNull = diffFrom == DateTime.FromOADate(0) ? (DateTime?)null : diffFrom;
                // The listener is built before the backup starts, so an invalid path or an I/O
                // error throws here and reaches ProcessException without any backup running.
                TextWriterTraceListener logFileListener = CreateLogFile(logFile);
                TimeSpan uiShowDelay = TimeSpan.FromMilliseconds(uiShowDelayMs);
                int res = inner.CreateBackup(dlgOwner, targetPath, repository, diffFromNull, overwrite, logFileListener, uiShowDelay, allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled,
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-CreateBackup|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        /// <summary>
        /// Otevře dialog zálohování později nebo automaticky.
        /// Tento dialog slouží k aktualizaci zálohy později nebo
        /// automaticky v okamžiku zobrazení.
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="targetPath">Cílová cesta, kam se mají zálohované
        /// soubory nakopírovat v případě lokální zálohy. U zálohování do 
        /// AWS S3 tento parametr nezáleží.</param>
        /// <param name="repository">Název repository (aplikačního úložiště v rámci 
        /// Folder Listu), které chceme zálohovat.</param>
        /// <param name="createFullIfNone">Nemá v tuto chvíli z důvodu rozdílové zálohy žádný vliv.</param>
        /// <param name="logFile">Cesta k logovacímu souboru, který se během zálohování naplní. Pokud
        /// je nastaven na NULL nebo je to prázdný string, je log data z TraceListeners zapsána
        /// pouze na výstup konzole.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <returns>0 pokud bylo zálohování ukončeno bez chyby <br />
        /// -1 tato hodnota nemuže být vrácena
        /// <br />
        /// -2 uzivatel zastavil,  <br />
        /// -3 selhalo
        /// <br />
        /// -4 soubor pro ERepository Log File nelze vytvorit.
        /// </returns>
        public int UpdateBackup(Int32 hwndOwner, String targetPath, String repository, Boolean createFullIfNone,
            String logFile, Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+UpdateBackup|{hwndOwner}|{targetPath}|{repository}|{createFullIfNone}|{logFile}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                TextWriterTraceListener logFileListener = CreateLogFile(logFile);
                TimeSpan uiShowDelay = TimeSpan.FromMilliseconds(uiShowDelayMs);
                int res = inner.UpdateBackup(dlgOwner, targetPath, repository, createFullIfNone, logFileListener, uiShowDelay, allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-UpdateBackup|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        /// <summary>
        /// Otevře dialog pro tiché obnovení ze zálohy.
        /// </summary>
        /// <param name="hwndOwner">Handle vlastníka pro zobrazení okna
        /// načítání, 0 pokud nelze nebo nezáleží.</param>
        /// <param name="sourcePath">Cesta, kde jsou uloženy data ze zálohy.</param>
        /// <param name="repository">Název repository, která chceme obnovit.</param>
        /// <param name="logFile">Cesta k logovacímu souboru, který se během zálohování naplní. Pokud
        /// je nastaven na NULL nebo je to prázdný string, je log data z TraceListeners zapsána
        /// pouze na výstup konzole.</param>
        /// <param name="uiShowDelayMs">Odložené zobrazení formuláře ve 
        /// chvíli, kdy formulář nemá elementární vlastnosti.</param>
        /// <param name="allowAbort">V případě <b>false</b> bude formulář zobrazen 
        /// fixní velikosti a nebude se umožněna akce "Cancel".</param>
        /// <returns>0 pokud bylo zálohování ukončeno bez chyby, -11 pokud
        /// bylo zálohování ukončeno chybou, -22 uzivatel zastavil.</returns>
        public int RestoreFromBackup(Int32 hwndOwner, String sourcePath, String repository, String logFile,
            Int32 uiShowDelayMs, Boolean allowAbort)
        {
            ResetLastError();
            try
            {
                Trace.WriteLineIf(ssIntf.Enabled, 
                    $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+RestoreFromBackup|{hwndOwner}|{sourcePath}|{repository}|{logFile}|{uiShowDelayMs}|{allowAbort}");
                IWin32Window dlgOwner = WindowFromHandle(hwndOwner);
                TextWriterTraceListener logFileListener = CreateLogFile(logFile);
                TimeSpan uiShowDelay = TimeSpan.FromMilliseconds(uiShowDelayMs);
                int res = inner.RestoreFromBackup(dlgOwner, sourcePath, repository, logFileListener, uiShowDelay, allowAbort);
                Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-RestoreFromBackup|{res}");
                return res;
            }
            catch (Exception ex)
            {
                ProcessException(0, ex);
                throw;
            }
        }

        #endregion

        #region debug, log

        /// <summary>
        /// Zobrazí zadanou výjimku.
        /// </summary>
        /// <param name="hwndOwner">Handle okna rodiče pro zobrazení případného okna s výjimkou.</param>
        /// <param name="exception">Zobrazovaná výjimka.</param>
        public void ShowException(int hwndOwner, Exception exception)
        {
            Trace.WriteLineIf(ssIntf.Enabled,
                $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|+ShowException|{hwndOwner}|{exception}");
            if(exception != null)
            {
                // A null exception is ignored; no dialog is shown and nothing is recorded.
                ResolveException(hwndOwner, exception);
            }
            Trace.WriteLineIf(ssIntf.Enabled,
                $"[{ssIntf.DisplayName}]|{DateTime.Now.ToString("o")}|-ShowException");
        }

        #endregion

        #endregion

        #region support methods

        /// <summary>
        /// Provede stav, jako by se nikdy nevyvolala žádná metoda třídy.
        /// </summary>
        private void ResetLastError()
        {
            // Every public call that records errors clears the previous error first. After a
            // successful call, GetLastException returns null and GetLastErrorCode returns S_OK.
            _lastException = null;
        }

        /// <summary>
        /// Zpracuje výjimku <paramref name="ex"/>.
        /// </summary>
        /// <param name="dlgOwnerHandle">Handle okna, které je nadřízené oknu, které ohlásí případný problém.</param>
        /// <param name="ex">Vyjímka, která má být zpracována.</param>
        private void ProcessException(int dlgOwnerHandle, Exception ex)
        {
            // Stores the exception for GetLastException/GetLastErrorCode and always writes it to
            // Trace. A dialog is shown only when AutoShowExceptions is on. Callers rethrow
            // afterwards, so COM still sees a failing HRESULT.
            _lastException = ex;
            Trace.WriteLine(ex);
            if(AutoShowExceptions)
            {
                ResolveException(dlgOwnerHandle, ex);
            }
        }

        /// <summary>
        /// Vrátí okno vlastníka zadaného handle.
        /// </summary>
        /// <param name="handle">Handle okna rodiče pro zobrazení.</param>
        /// <returns>Reference na okno vlastníka.</returns>
        private static IWin32Window WindowFromHandle(int handle)
        {
            // COM passes the HWND as a 32-bit int. Zero means no owner and yields null.
            IntPtr hWnd = new IntPtr(handle);
            IWin32Window res = null;
            if (hWnd != IntPtr.Zero)
            {
                // A handle that belongs to a managed control is resolved to that control.
                // Otherwise it falls back to a NativeWindow wrapper, if one is registered for the
                // handle; this can also end as null.
                res = Control.FromHandle(hWnd);
                if (res == null)
                {
                    res = NativeWindow.FromHandle(hWnd);
                }
            }
            return res;
        }

        /// <summary>
        /// Podle aktuálního nastavení aplikace 
        /// zapne nebo vypne vizuální styly a nastaví vykreslování textu.
        /// </summary>
        private void ApplyVisualSettings()
        {
            if(inner.Settings.EnableVisualStyles)
            {
                Application.EnableVisualStyles();
            }

            // SetCompatibleTextRenderingDefault throws InvalidOperationException once any window
            // already exists in the process. That exception is ignored, and the rendering mode
            // already in effect is kept.
            try
            {
                Application.SetCompatibleTextRenderingDefault(inner.Settings.UseCompatibleTextRendering);
            }
            catch(InvalidOperationException)
            {
                // Do not handle
            }
        }

        /// <summary>
        /// Zobrazí výjimku uživateli. Uživatelské výjimky jsou zobrazeny
        /// chybovým dialogem, ostatní předány k řešení kritických výjimek.
        /// </summary>
        /// <param name="dlgOwnerHandle">Handle okna, které je nadřízené
        /// zobrazovanému dialogu.</param>
        /// <param name="ex">Výjimka k zobrazení.</param>
        private void ResolveException(int dlgOwnerHandle, Exception ex)
        {
            // Visual settings have to be applied before the first window is created. Otherwise the
            // dialog draws with the wrong styles.
            ApplyVisualSettings();
            IWin32Window owner = WindowFromHandle(dlgOwnerHandle);

            // User exceptions get a plain message box with a help link. Everything else goes to
            // the configured critical-exception resolver together with the current stack trace.
            if (ex is UserException userException)
            {
                ShowError(owner, GetExceptionCompoundMessage(userException),
                          inner.Settings.DefaultHelpUrl, HelpNavigator.AssociateIndex, userException.HelpParam);
            }
            else
            {
                // The stack is captured here with file info, so it shows the call path that led to
                // the dialog, not the original throw site.
                StackTrace stackTrace = new StackTrace(true);
                inner.Settings.CriticalExceptionResolver.Resolve(owner, ex, stackTrace);
            }
        }

        /// <summary>
        /// Zobrazí dialog pro zadané informace.
        /// </summary>
        /// <param name="dlgOwner">Rodič dialogu.</param>
        /// <param name="message">Zpráva dialogu o chybě.</param>
        /// <param name="helpFilePath">Cesta k helpu.</param>
        /// <param name="helpCommand">Navigace v helpu.</param>
        /// <param name="helpParam">Parametry navigace.</param>
        private static void ShowError(IWin32Window dlgOwner, string message, string helpFilePath, HelpNavigator helpCommand, string helpParam)
        {
            // The overload with help arguments is used only when there is a keyword; otherwise a
            // plain error box is shown, with no help button.
            if(!string.IsNullOrWhiteSpace(helpParam))
            {
                if(helpCommand == HelpNavigator.AssociateIndex)
                {
                    // Only the AssociateIndex help command gets the byte-packed keyword; every
                    // other navigator receives helpParam unchanged.
                    helpParam = ToAsciiString(helpParam);
                }
                MessageBox.Show(dlgOwner, message, Resources.ERROR, MessageBoxButtons.OK,
                    MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, 0, helpFilePath, helpCommand, helpParam);
            }
            else
            {
                MessageBox.Show(dlgOwner, message, Resources.ERROR, MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Převede z Unicode znakové sady na ASCII.
        /// Příklad: zobrazení nápovědy podle textového odkazu v souboru
        /// nápovědy *.chm. Převede znaky a jejich konverzi na
        /// indexy v řetězci.
        /// </summary>
        /// <param name="unicodeString">Řetězec v Unicode.</param>
        /// <returns>Řetězec v ASCII</returns>
        private static string ToAsciiString(string unicodeString)
        {
            if (unicodeString == null)
                return null;

            // Encodes with code page 1250 before packing, so the result depends on that code page
            // and not on the UTF-16 text. The resulting chars are not readable text; they are only
            // passed on as a help keyword.
            byte[] ascii = Encoding.GetEncoding("windows-1250").GetBytes(unicodeString);
            StringBuilder sb = new StringBuilder();

            // Packs the code-page bytes two at a time into one char, low byte first. For example,
            // bytes 0x41, 0x42 become the char 0x4241. With an odd count the last byte stands
            // alone, so 3 bytes give (3 + 1) / 2 = 2 chars.
            for (int i = 0; i < (ascii.Length + 1) / 2; i++)
            {
                int index = ascii[i * 2];
                if (2 * i + 1 < ascii.Length)
                {
                    index += 256 * ascii[2 * i + 1];
                }
                sb.Append((char)index);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Slouží k rekurzívnímu vytvoření úplné chyby pro nebalené exceptions
        /// zobrazené aplikaci.
        /// </summary>
        /// <param name="ex">Výjimka k prohledání.</param>
        /// <returns>Sestavená zpráva pro zobrazení.</returns>
        private static string GetExceptionCompoundMessage(Exception ex)
        {
            StringBuilder message = new StringBuilder();
            message.Append(ex.Message);
            // Inner messages are added in parentheses after a blank line and joined by " - ". For
            // example, "A" with inner "B" and "C" gives "A", a blank line, then "(B - C)".
            if (ex.InnerException != null)
            {
                message.AppendLine();
                message.AppendLine();
                message.Append("(");
                string separator = string.Empty;
                while ((ex = ex.InnerException) != null)
                {
                    message.Append(separator);
                    message.Append(ex.Message);
                    separator = " - ";
                }
                message.Append(")");
            }
            return message.ToString();
        }

        /// <summary>
        /// Resolves the COM error code in a fixed order: no exception gives S_OK, then the typed
        /// ERepository exceptions, then an "ERepository_ErrorCode" entry in Exception.Data (either
        /// the enum or a plain int), and finally UnknownError.
        /// </summary>
        private static ErrorCodes GetErrorCode(Exception ex)
        {
            if(ex == null)
                return ErrorCodes.S_OK;
            if(ex is UserERepositoryException userExceptionE)
                return userExceptionE.ErrorCode;
            if(ex is ERepositoryException exceptionE)
                return exceptionE.ErrorCode;
            object value = ex.Data["ERepository_ErrorCode"];
            if(value is ErrorCodes codes)
                return codes;
            // An int is cast to the enum without a range check, so a value outside the defined
            // codes is passed through unchanged.
            if(value is int intCode)
                return (ErrorCodes)intCode;
            return ErrorCodes.UnknownError;
        }

        /// <summary>
        /// Returns null when the path is null, empty or whitespace; the caller then gets no file
        /// log. Environment variables are expanded and the path is made absolute before use.
        /// </summary>
        private static TextWriterTraceListener CreateLogFile(string logFile)
        {
            TextWriterTraceListener log = null;
            if (logFile != null)
            {
                logFile = logFile.Trim();
                if (logFile != string.Empty)
                {
                    logFile = Environment.ExpandEnvironmentVariables(logFile);
                    // The check runs after variable expansion, so characters that come in through
                    // an expanded variable are caught too.
                    if (logFile.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    {
                        throw new ArgumentException($"Log file path '{logFile}' contains invalid characters.", "logFile");
                    }
                    logFile = Path.GetFullPath(logFile);
                    // The target directory is created first, so a path into a folder that does not
                    // yet exist still works.
                    Directory.CreateDirectory(Path.GetDirectoryName(logFile));
                    // Any existing log from an earlier run is removed, so each run starts with an
                    // empty log and never appends to the old one. Deleting a file that does not
                    // exist does not throw.
                    File.Delete(logFile);
                    log = new TextWriterTraceListener(logFile);
                }
            }
            return log;
        }

        #endregion
    }
}

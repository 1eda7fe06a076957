namespace FenraTor.Resources.I18N {
    /// <summary>
    ///   Een sterk getypte resourceklasse voor het opzoeken van gelokaliseerde tekenreeksen enz.
    /// </summary>
    // Deze klasse is automatisch gegenereerd door de klasse StronglyTypedResourceBuilder.
    // door middel van een tool zoals ResGen of Visual Studio.
    // Als u een lid wilt toevoegen of verwijderen, bewerkt u het .ResX-bestand en voert u ResGen
    // opnieuw uit met de optie /str of opnieuw compileert u uw VS-project.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Retourneert de in de cache opgeslagen ResourceManager-instantie die wordt gebruikt door deze klasse.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FenraTor.Resources.I18N.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overschrijft de CurrentUICulture-eigenschap van de huidige thread voor alle
        ///   resourceopzoekingen die gebruikmaken van deze sterk getypte resourceklasse.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op De licentie die u hebt opgegeven heeft een ongeldige opmaak.
        ///
        ///De licentie hoort, indien correct, uit vijf groepen tekens te bestaan die van elkaar worden gescheiden met een streepje (&quot;-&quot;).
        ///
        ///Bijvoorbeeld: &quot;18Z83-0GE37-9YTKN-4BZFT&quot;.
        /// </summary>
        public static string BadLicenseFormatMessage {
            get {
                return ResourceManager.GetString("BadLicenseFormatMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op Annuleer.
        /// </summary>
        public static string CancelButton_Content {
            get {
                return ResourceManager.GetString("CancelButton_Content", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op De licentie die u hebt opgegeven is op {0:dddd, dd MMMM yyyy} verlopen. Verlengen?.
        /// </summary>
        public static string ExpiredLicenseMessage {
            get {
                return ResourceManager.GetString("ExpiredLicenseMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op De licentie die u hebt opgegeven is niet geldig..
        /// </summary>
        public static string InvalidLicenseMessage {
            get {
                return ResourceManager.GetString("InvalidLicenseMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op Licentie.
        /// </summary>
        public static string LicenseHeaderLabel {
            get {
                return ResourceManager.GetString("LicenseHeaderLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op Het instellen van de licentie is vereist om de software te gebruiken.
        /// </summary>
        public static string NoLicenseMessage {
            get {
                return ResourceManager.GetString("NoLicenseMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op _Sla op en sluit.
        /// </summary>
        public static string OkButton_Content {
            get {
                return ResourceManager.GetString("OkButton_Content", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op De nieuwe licentie is opgeslagen. Start het programma opnieuw op om de software te gebruiken..
        /// </summary>
        public static string SavedLicenseMessageBoxContent {
            get {
                return ResourceManager.GetString("SavedLicenseMessageBoxContent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op Bewaard op Licentie.
        /// </summary>
        public static string SavedLicenseMessageBoxTitle {
            get {
                return ResourceManager.GetString("SavedLicenseMessageBoxTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op Invoeren uw licentie.
        /// </summary>
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Zoekt een gelokaliseerde tekenreeks die lijkt op Deze licentie gaat op {1:dddd, dd MMMM yyyy} in voor {0}.
        /// </summary>
        public static string ValidLicenseMessage {
            get {
                return ResourceManager.GetString("ValidLicenseMessage", resourceCulture);
            }
        }
    }
}

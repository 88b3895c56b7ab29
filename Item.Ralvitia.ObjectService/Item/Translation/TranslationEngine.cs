using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;

namespace item.Translation
{
    public class TranslationEngine
    {
        /// <summary>
        /// Occurs when the CurrentCulture has been changed.
        /// </summary>
        public event EventHandler CultureChanged;

        private ResourceManager _TranslationProvider;
        private static TranslationEngine _engine;

        public CultureInfo CurrentCulture
        {
            get
            {
                return Thread.CurrentThread.CurrentUICulture;
            }
            private set
            {
                Thread.CurrentThread.CurrentUICulture = value;
                // Also setting the default UI culture means threads created later start in the
                // chosen language, not only the calling thread.
                CultureInfo.DefaultThreadCurrentUICulture = value;
            }
        }

        private TranslationEngine()
        {
            var resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            _TranslationProvider = new ResourceManager(
                "Item.Ralvitia.ObjectService.Translation.TextResources.Resources",                
                Assembly.GetExecutingAssembly());
        }



        /// <summary>
        /// Sets the CurrentCulture and triggers the event chain to refresh all language dependent displays.
        /// </summary>
        public void SetCulture(CultureInfo culture)
        {
            CurrentCulture = culture;
            // Raised after the culture is set, so handlers that translate again already read the
            // new CurrentCulture.
            OnCultureChanged();
        }
        
        /// <summary>
        /// Returns the translation of key using the current culture. Inserts the lookup key if there is no matching translation.
        /// </summary>
        /// <param name="key">The lookup key.</param>
        /// <returns>The translation string.</returns>
        public string TranslateString(string key)
        {
            return TranslateString(key, CurrentCulture);
        }

        /// <summary>
        /// Returns the translation of key using the given culture. Inserts the lookup key if there is no matching translation.
        /// </summary>
        /// <param name="key">The lookup key.</param>
        /// <param name="culture">The culture to translate into.</param>
        /// <returns>The translation string.</returns>
        public string TranslateString(string key, CultureInfo culture)
        {
            try
            {
                string translation = null;
                try
                {
                    // Lookup failures, for example a null key, are swallowed so that the fallback
                    // below takes over.
                    translation = _TranslationProvider.GetString(key, culture);
                }
                catch { }

                if (string.IsNullOrWhiteSpace(translation))
                {
                    try
                    {
                        // A missing translation for a key such as "xx_003" yields "003", the part
                        // after the last underscore.
                        if (key.Contains('_'))
                        {
                            return key.Substring(key.LastIndexOf('_') + 1); //Listbox should only display last number not xx_00x
                        }
                    }
                    catch (Exception)
                    {                        
                    }
                    return key; //No translation found, insert the lookup string.
                }
                else
                {

                    // Resource texts hold literal backslash sequences; "a\\nb" becomes "a", a line
                    // break, then "b".
                    return translation.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t"); //translation found, unescape control sequences

                }

            }
            catch
            {
                // Any other failure returns the key unchanged, so this method never throws on a
                // non-null key.
                return key;
            }
        }

        #region Event calls

        /// <summary>
        /// Called internally to trigger the chain events starting with the CultureEventManager that subscribes
        /// to CultureChanged events.
        /// </summary>
        private void OnCultureChanged()
        {
            if (CultureChanged!= null)
                CultureChanged(this, new EventArgs());
        }
        #endregion 



        /// <summary>
        /// Singleton instance of the translation engine
        /// </summary>
        public static TranslationEngine Engine { get { return _engine; } private set { _engine = value; } }

        /// <summary>
        /// Create the Singleton instance of the engine. This method must be called once BEFORE
        /// the application UI is loaded.
        /// </summary>
        public static void Initialize()
        {
            // Each call replaces the engine; handlers hooked to the previous instance no longer
            // receive its events.
            Engine = new TranslationEngine();
        }
    } //EOC
} //EON

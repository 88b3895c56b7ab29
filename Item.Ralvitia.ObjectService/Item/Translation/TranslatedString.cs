/*
 * Exposes a read-only Text whose value comes only from coercion: the constructor stores Key,
 * subscribes to culture changes and coerces, and each culture change coerces again to refresh the
 * translation.
 */
using System;
using System.Windows;

namespace item.Translation
{
    public class TranslatedString : DependencyObject
    {
        private EventHandler _cultureChangedEventHandler;
        /// <summary>
        /// Private key, so Text can be set only from inside this class.
        /// </summary>
        private static readonly DependencyPropertyKey TextPropertyKey =
            DependencyProperty.RegisterReadOnly("Text", typeof(string), typeof(TranslatedString),
            new FrameworkPropertyMetadata(string.Empty, null, CoerceText));
        public static readonly DependencyProperty TextProperty = TextPropertyKey.DependencyProperty;

        public string Key { get; private set; }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
        }

        /// <summary>
        /// Ignores the incoming value and returns the engine's translation of Key, or Key itself
        /// when no engine is set.
        /// </summary>
        private static object CoerceText(DependencyObject sender, object value)
        {
            TranslatedString translatedString = (TranslatedString)sender;
            if (TranslationEngine.Engine != null)
            {
                return TranslationEngine.Engine.TranslateString(translatedString.Key);
            }
            return translatedString.Key;
        }

        public TranslatedString(string key)
        {
            Key = key;
            // Held in a field, so the delegate given to CultureEventManager stays referenced as
            // long as this object does.
            _cultureChangedEventHandler = new EventHandler(OnCultureChanged);
            CultureEventManager.Add(_cultureChangedEventHandler);
            // Key must already be set here, because coercion reads it.
            CoerceValue(TextProperty);
        }

        private void OnCultureChanged(object sender, EventArgs e)
        {
            CoerceValue(TextProperty);
        }

    }
}

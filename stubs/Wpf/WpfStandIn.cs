// Stands in for WPF (PresentationFramework and PresentationCore), which Mono does not have:
// System.Windows.Application, System.Windows.ResourceDictionary,
// System.Windows.FrameworkPropertyMetadata and System.Windows.Media.ImageSource.
// Only the members called by Item/Translation/LanguageModel.cs and TranslatedString.cs are
// here. The flag images of LanguageFlags.xaml are art that is not part of the repository:
// nothing is loaded or drawn, and every lookup in a ResourceDictionary gives null.
using System;

namespace System.Windows
{
    /// <summary>
    /// Creating one registers the "pack" URI scheme, as a WPF application does, so that
    /// pack://application:,,,/... URIs parse. Nothing else happens: there is no message loop,
    /// no resources and no windows.
    /// </summary>
    public class Application
    {
        private static readonly object SchemeLocker = new object();

        public Application()
        {
            RegisterPackScheme();
        }

        /// <summary>
        /// The authority of a pack URI ("application:,,,") is not a host and port, so the scheme
        /// gets a parser that takes any authority. Registering twice would throw, hence the check.
        /// </summary>
        private static void RegisterPackScheme()
        {
            lock (SchemeLocker)
            {
                if (!UriParser.IsKnownScheme("pack"))
                    UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }
        }
    }

    /// <summary>
    /// Keeps its Source but never loads it; the indexer gives null for every key.
    /// </summary>
    public class ResourceDictionary
    {
        public Uri Source { get; set; }

        public object this[object key]
        {
            get { return null; }
            set { }
        }
    }

    /// <summary>
    /// Only the constructor with a default value and the two callbacks; everything else is
    /// WindowsBase's PropertyMetadata.
    /// </summary>
    public class FrameworkPropertyMetadata : PropertyMetadata
    {
        public FrameworkPropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback, CoerceValueCallback coerceValueCallback)
            : base(defaultValue, propertyChangedCallback, coerceValueCallback)
        {
        }
    }
}

namespace System.Windows.Media
{
    /// <summary>
    /// An image; no instance is ever made here, so LanguageModel.Image stays null.
    /// </summary>
    public abstract class ImageSource
    {
    }
}

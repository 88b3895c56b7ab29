/*
 * Describes one culture: the constructor builds a CultureInfo from the code, uses its native name
 * as Name and fetches the flag image by key from a XAML resource dictionary in this assembly.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace item.Translation
{
    /// <summary>
    /// Represents a language/culture.
    /// </summary>
    public class LanguageModel
    {
        public CultureInfo Culture { get; private set; }
        public ImageSource Image { get; private set; }
        public string Name { get; private set; }

        private static ResourceDictionary FlagResources;

        public LanguageModel(string cultureCode, string imageSource)
        {
            Culture = new CultureInfo(cultureCode);
            Name = Culture.NativeName;

            // Static field: each construction replaces the dictionary that GetResource reads.
            FlagResources = new ResourceDictionary();

            if (!(UriParser.IsKnownScheme("pack")))
                new Application();

            FlagResources.Source = new Uri("pack://application:,,,/Item.Ralvitia.ObjectService;component/Translation/LanguageFlags/LanguageFlags.xaml", UriKind.RelativeOrAbsolute);
            
            Image = GetResource<ImageSource>(imageSource);
        }

        protected static R GetResource<R>(object resourceKey)
        {
            return (R)FlagResources[resourceKey];
        }


    }
}

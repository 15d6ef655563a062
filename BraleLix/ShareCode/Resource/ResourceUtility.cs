using System;
using System.Windows;

namespace ShareCode.Resource
{
    /// <summary>
    /// Keeps one dictionary of a kind (language, resolution) merged into the given dictionary,
    /// loaded from Resources/&lt;folder&gt;/&lt;key&gt;.xaml; changing the key swaps it.
    /// </summary>
    public abstract class ResourceUtility
    {
        private readonly ResourceDictionary _resources;
        private readonly string _folder;
        private ResourceDictionary _current;

        public string CurrentResourceKey { get; private set; }

        public event EventHandler CurrentResourceChanged;

        protected ResourceUtility(ResourceDictionary resources, string folder)
        {
            _resources = resources;
            _folder = folder;
        }

        protected void ChangeResource(string key)
        {
            if (key == CurrentResourceKey)
            {
                return;
            }

            // For example, folder "Language" and key "en" give
            // /BraleLix;component/Resources/Language/en.xaml. Setting Source loads the file, so a
            // bad key throws here, before the old dictionary is removed.
            var dictionary = new ResourceDictionary { Source = new Uri($"/BraleLix;component/Resources/{_folder}/{key}.xaml", UriKind.Relative) };
            if (_current != null)
            {
                // Removes only the dictionary this instance added; other merged dictionaries stay.
                _resources.MergedDictionaries.Remove(_current);
            }
            _resources.MergedDictionaries.Add(dictionary);
            _current = dictionary;
            CurrentResourceKey = key;

            // Raised after the key is stored, so handlers already see the new key.
            CurrentResourceChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

/*
 * Switches the application's language at run time by swapping localization resource dictionaries.
 * ChangeLanguage first sets the thread's culture. It then builds one new dictionary per path
 * template from the culture's parent name and finds the merged dictionaries that already match a
 * template. On the UI thread it replaces each one in place, so its position in the merge order is
 * kept. Finally it stores a snapshot of every merged dictionary under "/Localization/" in
 * MergedDictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Configurator.Controls
{
    internal class LanguageSelector
    {
        /// <summary>
        /// Each entry is a pack URI format string, and {0} is filled with a culture name such as
        /// "de".
        /// </summary>
        IEnumerable<string> locDictionaryPaths = new List<string> { "/TestDemo.Domain;component/Localization/Loc.Resources.{0}.xaml" };

        /// <summary>
        /// Returns the first merged dictionary whose source string contains lang anywhere, or null
        /// if none does.
        /// </summary>
        ResourceDictionary getLangDictionary(string lang)
        {
            return Application.Current.Resources.MergedDictionaries.Where(d => d.Source != null && d.Source.OriginalString.Contains(lang)).FirstOrDefault();
        }

        public void ChangeLanguage(System.Globalization.CultureInfo c)
        {
            Thread.CurrentThread.CurrentCulture = c;
            Thread.CurrentThread.CurrentUICulture = c;

            // Parent.Name turns a specific culture such as "de-DE" into its neutral "de", so
            // dictionaries are loaded per language rather than per region.
            List<ResourceDictionary> newDicts = GetDictionaryListFromPaths(c.Parent.Name).ToList();
            List<ResourceDictionary> oldDicts = GetOldDicts();

            //when recreating translations the inserting
            //back needs to be done in the UI thread
            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (oldDicts == null)
                        return;

                    var insertPoints = new List<int>();

                    // All indices are taken before any change. Each swap removes one item and
                    // inserts one at the same index, so the count and the other positions stay the
                    // same and the earlier indices remain valid.
                    foreach (var oldDict in oldDicts)
                        insertPoints.Add(Application.Current.Resources.MergedDictionaries.IndexOf(oldDict));

                    int count = insertPoints.Count;
                    for (int i = 0; i < count; i++)
                    {
                        Application.Current.Resources.MergedDictionaries.RemoveAt(insertPoints[i]);
                        // The i-th old dictionary is paired with the i-th new one, which is the
                        // dictionary built from the i-th path template.
                        Application.Current.Resources.MergedDictionaries.Insert(insertPoints[i], newDicts[i]);
                    }
                }));

            // Dispatcher.Invoke runs synchronously, so the swap has finished before this snapshot
            // is taken.
            MergedDictionaries = dictionaryList;

        }

        /// <summary>
        /// Collects the merged dictionaries whose source is exactly one of the path templates
        /// filled with some culture name.
        /// </summary>
        List<ResourceDictionary> GetOldDicts()
        {
            var oldDicts = new List<ResourceDictionary>();

            foreach (ResourceDictionary item in Application.Current.Resources.MergedDictionaries)
            {
                if (item.Source != null){

                    int indexS = -1;
                    int indexE = -1;
                    if (item.Source.OriginalString.Contains("component/"))
                    {
                        indexS = item.Source.OriginalString.IndexOf("component/") + "component/".Length;
                    }

                    if (item.Source.OriginalString.Contains(".xaml"))
                    {
                        indexE = item.Source.OriginalString.LastIndexOf(".xaml");
                    }

                    if(indexS>=0 && indexE>0)
                        if (indexE >= indexS)

                    {

                        // For "/TestDemo.Domain;component/Localization/Loc.Resources.de.xaml" this
                        // gives "Localization/Loc.Resources.de", and the next line cuts it to
                        // "de". Formatting the template with "de" reproduces the source exactly,
                        // so the dictionary is matched.
                        var itemPath = item.Source.OriginalString.Substring(indexS, indexE - indexS).Replace("component/", string.Empty);
                        // Only the culture after the last '.' stands for {0} in the paths.
                        itemPath = itemPath.Substring(itemPath.LastIndexOf('.') + 1);
                        foreach (var path in locDictionaryPaths)
                        {
                            if (string.Format(path, itemPath).Replace("{0}", "component/").Equals(item.Source.OriginalString))
                            {
                                oldDicts.Add(item);
                            }
                           
                        }
                    }
                }
            }
            return oldDicts;
        }

        IEnumerable<ResourceDictionary> GetDictionaryListFromPaths(string c)
        {
            var newDicts = new List<ResourceDictionary>();
            foreach (var path in locDictionaryPaths)
            {
                var newDict = new ResourceDictionary();
                try
                {
                    // Setting Source loads the XAML dictionary immediately, so a missing resource
                    // throws here rather than later.
                    newDict.Source = new Uri(string.Format(path, c), UriKind.Relative);
                }
                catch
                {
                    // If the culture's dictionary cannot be loaded, this falls back to the path
                    // formatted with an empty culture.
                    var replacePath = string.Format(path, string.Empty).Replace("{0}", "component/");
                    newDict.Source = new Uri(replacePath, UriKind.Relative);
                }
                newDicts.Add(newDict);
            }
            return newDicts;
        }

        /// <summary>
        /// Builds a new dictionary that merges, in their current order, all merged dictionaries
        /// whose source contains "/Localization/". It is rebuilt on every read.
        /// </summary>
        ResourceDictionary dictionaryList
        {
            get
            {
                var dictionaries = new ResourceDictionary();
                foreach (var dict in Application.Current.Resources.MergedDictionaries.Where(x => x.Source != null).Where(x => x.Source.OriginalString.Contains(@"/Localization/")))
                {
                    dictionaries.MergedDictionaries.Add(dict);
                }
                return dictionaries;
            }
        }


        /// <summary>
        /// Null until ChangeLanguage has run once.
        /// </summary>
        public ResourceDictionary MergedDictionaries { get; private set; }

    }
}

// Stand-in for the WPFLocalizeExtension package, which no registry here serves: only what the
// program calls. "Assembly:Dictionary:Key" names the resource Key in the resources
// Assembly.Dictionary of the assembly Assembly, read for LocalizeDictionary.Instance.Culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Extensions")]
[assembly: XmlnsDefinition("http://schemas.root-project.org/xaml/presentation", "WPFLocalizeExtension.Extensions")]

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        private static readonly LocalizeDictionary objInstance = new LocalizeDictionary();
        private static readonly Dictionary<string, ResourceManager> dicManager = new Dictionary<string, ResourceManager>();

        public static LocalizeDictionary Instance
        {
            get { return objInstance; }
        }

        /// <summary>
        /// Setting Culture here only changes the culture of later lookups; in the
        /// WPFLocalizeExtension library, setting it also refreshes the localized values already
        /// shown on the pages.
        /// </summary>
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

        /// <summary>
        /// The resource key of the resources dictionary in the assembly source, for culture.
        /// </summary>
        public object GetLocalizedObject(string source, string dictionary, string key, CultureInfo culture)
        {
            string sBaseName = source + "." + dictionary;
            ResourceManager objManager;
            lock (dicManager)
            {
                if (!dicManager.TryGetValue(sBaseName, out objManager))
                {
                    objManager = new ResourceManager(sBaseName, Assembly.Load(source));
                    dicManager.Add(sBaseName, objManager);
                }
            }
            return objManager.GetObject(key, culture);
        }
    }
}

namespace WPFLocalizeExtension.Extensions
{
    /// <summary>
    /// {lex:LocImage Assembly:Dictionary:Key}: the image resource as an ImageSource.
    /// </summary>
    public class LocImageExtension : MarkupExtension
    {
        public string Key { get; set; }

        public LocImageExtension()
        {
        }

        public LocImageExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return getImage();
        }

        public void SetBinding(DependencyObject target, DependencyProperty property)
        {
            // The image is set once, for the culture current now, instead of as a binding that
            // follows later culture changes, as the library does.
            target.SetValue(property, getImage());
        }

        private BitmapImage getImage()
        {
            string[] arrPart = Key.Split(':');
            System.Drawing.Bitmap objBitmap = (System.Drawing.Bitmap)Engine.LocalizeDictionary.Instance.GetLocalizedObject(arrPart[0], arrPart[1], arrPart[2], Engine.LocalizeDictionary.Instance.Culture);
            MemoryStream memory = new MemoryStream();
            objBitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            memory.Position = 0;

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = memory;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}

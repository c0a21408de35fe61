/*
 * Looks up ribbon icon images for sign categories and for action icon file names. It builds a path
 * relative to the folder of the running assembly, loads the PNG into a frozen bitmap and memoizes
 * it by relative path. Get maps a category to a fixed path, and GetAction prefixes a bare file
 * name with the same folder. Both go through the shared loader and return null when no path
 * applies or the file is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AutocadPlugin.Catalog;

namespace AutocadPlugin.Infrastructure
{
    /// <summary>
    /// Maps sign categories / action icons to Resources/Categories/*.png on disk.
    /// </summary>
    public static class RibbonCategoryIcons
    {
        /// <summary>
        /// Keys use case-insensitive comparison, so two requests that differ only in letter case
        /// share one bitmap.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> _cache =
            new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        public static ImageSource Get(SignCategory category)
        {
            string path = GetPath(category);
            if (string.IsNullOrEmpty(path)) return null;
            return LoadFromDisk(path);
        }

        public static ImageSource GetAction(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            return LoadFromDisk(@"Resources\Categories\" + fileName);
        }

        private static string GetPath(SignCategory category)
        {
            switch (category)
            {
                case SignCategory.Предупреждающие:
                    return @"Resources\Categories\Предупреждающие.png";
                case SignCategory.Приоритета:
                    return @"Resources\Categories\Приоритета.png";
                case SignCategory.Запрещающие:
                    return @"Resources\Categories\Запрещающие.png";
                case SignCategory.Предписывающие:
                    return @"Resources\Categories\Предписывающие.png";
                case SignCategory.ИнформационноУказательные:
                    return @"Resources\Categories\Информационно-указательные.png";
                case SignCategory.Сервиса:
                    return @"Resources\Categories\Сервиса.png";
                case SignCategory.Таблички:
                    return @"Resources\Categories\Таблички.png";
                // Categories not listed here get no path, which Get turns into a null icon.
                default:
                    return null;
            }
        }

        private static ImageSource LoadFromDisk(string relativePath)
        {
            ImageSource cached;
            if (_cache.TryGetValue(relativePath, out cached))
                return cached;

            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string full = Path.Combine(dir, relativePath);
            // A missing file returns null and is not cached, so each later request checks the disk
            // again.
            if (!File.Exists(full))
                return null;

            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(full, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards; Freeze makes the bitmap immutable so one instance can be shared across
            // threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();

            _cache[relativePath] = bmp;
            return bmp;
        }
    }
}

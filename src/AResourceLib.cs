/*
 * Loads bitmaps from this assembly's embedded resources, named "TorvaRia." plus the resource name.
 * A bitmap set as an override for a name is returned for that name before any resource, so the
 * same name keeps giving the same object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TorvaRia
{
    public class AResourceLib
    {
        private static Dictionary<string, Bitmap> sOverrides = new Dictionary<string, Bitmap>();

        public static Bitmap LoadBmpFromRes(string name)
        {
            if (sOverrides.ContainsKey(name))
            {
                return sOverrides[name];
            }
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TorvaRia." + name);
            if (null == stream)
            {
                throw new Exception(String.Format("No image resource \"{0}\".", name));
            }
            return new Bitmap(stream);
        }

        public static void SetBmpResOverride(string name, Bitmap bmp)
        {
            sOverrides[name] = bmp;
        }

        public static Bitmap LoadBmpFromAutoElementRes(string id)
        {
            return LoadBmpFromRes("images.AutoElements." + id + ".png");
        }
    }
}

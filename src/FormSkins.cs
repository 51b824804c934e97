using System.Drawing;
using System.IO;
using WindowsFormsApplication31.Properties;

namespace WindowsFormsApplication31
{
    /// <summary>
    /// Loads the launcher's skin images. Button skins are the Properties.Resources bitmaps named
    /// kind or kind_state; other skins are image files under Profiles\forms. Every call returns a
    /// new image, which the caller owns and may dispose, or null when the skin is missing.
    /// </summary>
    internal static class FormSkins
    {
        /// <summary>
        /// The Profiles\forms folder of the client; Form1 sets it once the client root is known.
        /// </summary>
        internal static string FormsRoot;

        public static Image Load(string kind, string state)
        {
            string name = string.IsNullOrEmpty(state) ? kind : kind + "_" + state;
            try { return Resources.ResourceManager.GetObject(name, Resources.Culture) as Image; }
            catch { return null; }
        }

        /// <summary>
        /// Tries stem, then a, b and c as fallback stems; each is looked up among the resources,
        /// then as prefs/NAME.gif and prefs/NAME.png under the forms folder.
        /// </summary>
        public static Image Load(string stem, string a, string b, string c)
        {
            foreach (string name in new[] { stem, a, b, c })
            {
                if (string.IsNullOrEmpty(name)) continue;
                Image img = Load(name, null) ?? LoadRelative("prefs/" + name + ".gif") ?? LoadRelative("prefs/" + name + ".png");
                if (img != null) return img;
            }
            return null;
        }

        public static Image LoadRelative(string relPath)
        {
            if (string.IsNullOrEmpty(FormsRoot)) return null;
            return LoadFile(Path.Combine(FormsRoot, relPath.Replace('/', Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// Reads the file into memory first, so the image does not keep the file locked.
        /// </summary>
        internal static Image LoadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }
    }
}

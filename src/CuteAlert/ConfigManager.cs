/*
 * Keeps settings as strings in an INI file beside the executable, read and written through the
 * Win32 private-profile functions. The constructor fixes the file path and writes default values
 * only if the file does not exist yet. Each getter reads the file again on every call and falls
 * back to a built-in default when the key is missing or will not parse. Setters write values
 * formatted with ToString, which the getters parse back. All keys live in the General section.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CuteAlert
{
    public class ConfigManager
    {
        private string configPath;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

        public ConfigManager()
        {
            // BaseDirectory is the program's own folder, so the settings travel with the
            // executable.
            configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CuteAlert.ini");
            InitializeDefaultConfig();
        }

        private void InitializeDefaultConfig()
        {
            // Defaults are written only for a brand-new file; keys missing from an existing file
            // rely on the defaults passed by each getter.
            if (!File.Exists(configPath))
            {
                WriteValue("General", "Interval", "30");
                WriteValue("General", "AutoStart", "False");
                WriteValue("General", "IndicatorSize", "60");
                WriteValue("General", "IndicatorMinSize", "10");
                WriteValue("General", "IndicatorOpacity", "100");
                WriteValue("General", "HasCustomPosition", "False");
                WriteValue("General", "CustomX", "0");
                WriteValue("General", "CustomY", "0");
            }
        }

        public string ReadValue(string section, string key, string defaultValue = "")
        {
            // Values longer than the 255-character buffer come back truncated.
            StringBuilder result = new StringBuilder(255);
            // The API returns defaultValue when the section or key is absent.
            GetPrivateProfileString(section, key, defaultValue, result, 255, configPath);
            return result.ToString();
        }

        public void WriteValue(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, configPath);
        }

        public int GetInterval()
        {
            string value = ReadValue("General", "Interval", "30");
            int result;
            // Parsing alone decides: "abc" gives 30, while "0" or "-5" are returned as they are,
            // with no range check.
            if (int.TryParse(value, out result))
            {
                return result;
            }
            return 30;
        }

        public void SetInterval(int minutes)
        {
            WriteValue("General", "Interval", minutes.ToString());
        }

        public bool GetAutoStart()
        {
            string value = ReadValue("General", "AutoStart", "False");
            bool result;
            // bool.TryParse accepts "True" or "false" in any case; any other text, such as "1",
            // reads as false.
            return bool.TryParse(value, out result) && result;
        }

        public void SetAutoStart(bool enabled)
        {
            WriteValue("General", "AutoStart", enabled.ToString());
        }

        public int GetIndicatorSize()
        {
            string value = ReadValue("General", "IndicatorSize", "60");
            int result;
            if (int.TryParse(value, out result))
            {
                return result;
            }
            return 60;
        }

        public void SetIndicatorSize(int size)
        {
            WriteValue("General", "IndicatorSize", size.ToString());
        }

        public int GetIndicatorOpacity()
        {
            string value = ReadValue("General", "IndicatorOpacity", "100");
            int result;
            // Out-of-range stored values are clamped after parsing: "150" gives 100, "-5" gives 0.
            result = int.TryParse(value, out result) ? result : 100;
            if (result < 0) result = 0;
            if (result > 100) result = 100;
            return result;
        }

        public void SetIndicatorOpacity(int opacity)
        {
            if (opacity < 0) opacity = 0;
            // Clamped before writing, so the file holds only 0 to 100 when set through here.
            if (opacity > 100) opacity = 100;
            WriteValue("General", "IndicatorOpacity", opacity.ToString());
        }

        public int GetIndicatorMinSize()
        {
            string value = ReadValue("General", "IndicatorMinSize", "10");
            int result;
            if (int.TryParse(value, out result))
            {
                return result;
            }
            // Not clamped here; IndicatorForm limits the value to 10 to 200.
            return 10;
        }

        public bool HasCustomPosition()
        {
            string value = ReadValue("General", "HasCustomPosition", "False");
            bool result;
            return bool.TryParse(value, out result) && result;
        }

        public Point GetCustomPosition()
        {
            string x = ReadValue("General", "CustomX", "0");
            string y = ReadValue("General", "CustomY", "0");
            int xValue, yValue;
            // Each coordinate falls back to 0 independently, so a bad CustomY with a good CustomX
            // gives (x, 0).
            xValue = int.TryParse(x, out xValue) ? xValue : 0;
            yValue = int.TryParse(y, out yValue) ? yValue : 0;
            return new Point(xValue, yValue);
        }

        public void SetCustomPosition(Point position)
        {
            // Saving a position always sets the flag as well, so HasCustomPosition turns true
            // after the first save.
            WriteValue("General", "HasCustomPosition", "True");
            WriteValue("General", "CustomX", position.X.ToString());
            WriteValue("General", "CustomY", position.Y.ToString());
        }
    }
}

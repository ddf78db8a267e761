using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIDALIN.JalviRel;
using Xunit;

namespace PRIDALIN.JalviRel.Tests
{
    /// <summary>
    /// What a caller of the library sets up: the language texts, a log, and a working folder from
    /// which ../data holds the project's data.
    /// </summary>
    static class Helpers
    {
        public static readonly string Root;
        public static readonly string Inputs = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly LangItems Texts;
        public static readonly Log Log;

        static Helpers()
        {
            string dir = Inputs;
            while (!Directory.Exists(Path.Combine(dir, "data", "lang"))) dir = Path.GetDirectoryName(dir);
            Root = dir;
            Environment.CurrentDirectory = Path.Combine(Root, "src");
            Texts = new LangItems("en");
            Log = new Log(Path.Combine(Path.GetTempPath(), "jalvirel-tests.log"));
        }

        public static string Input(string name)
        {
            return Path.Combine(Inputs, name);
        }

        public static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>Every table of two loaded settings files holds the same sections and values.</summary>
        public static void AssertSameSettings(XMLsettings expected, XMLsettings actual)
        {
            foreach (var property in typeof(XMLsettings).GetProperties())
                Assert.True(Same(property.GetValue(expected), property.GetValue(actual)), property.Name + " differs");
        }

        static bool Same(object a, object b)
        {
            // An empty table holds no values: it is the same as one that is not there.
            if (a == null || b == null) return Empty(a) && Empty(b);
            if (a is Hashtable)
            {
                Hashtable ha = (Hashtable)a, hb = (Hashtable)b;
                return ha.Keys.Cast<object>().Concat(hb.Keys.Cast<object>()).All(k => Same(ha[k], hb[k]));
            }
            if (a is Array)
            {
                Array aa = (Array)a, ab = (Array)b;
                return aa.Length == ab.Length && Enumerable.Range(0, aa.Length).All(i => Same(aa.GetValue(i), ab.GetValue(i)));
            }
            return a.ToString() == b.ToString();
        }

        static bool Empty(object table)
        {
            return table == null || (table is ICollection && ((ICollection)table).Cast<object>().All(e => e is DictionaryEntry ? Empty(((DictionaryEntry)e).Value) : Empty(e)));
        }
    }
}

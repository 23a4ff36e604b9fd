/*
 * Loads localized interface strings from an XML file into a fixed table of twenty slots and starts
 * the Windows Forms application. CLanguage fills its table only when InitLanguage is called; until
 * then, every getter returns null for its slot. Main registers an assembly-resolve hook before the
 * main form runs, so referenced libraries that default probing cannot find are loaded from a
 * Common folder beside the startup folder.
 */
using ArrayList = System.Collections.ArrayList;
using Hashtable = System.Collections.Hashtable;
using System.Collections.Generic;
using System.Windows.Forms;
using System;

using System.Reflection;
using System.Xml.Linq;

namespace BatteryCharger
{
    class CLanguage
    {
        /// <summary>
        /// Bounds both the table and the indexes that InitLanguage reads; a Control whose index is
        /// 20 or more is ignored.
        /// </summary>
        private const int STRING_COUNT = 20;
        private string[] m_sStringShow = new string[STRING_COUNT];

        public string GetString(int iIndex)
        {
            // An out-of-range index gives an empty string instead of throwing, but an in-range
            // slot with no matching Control stays null.
            if (iIndex >= STRING_COUNT || iIndex < 0)
            {
                return "";
            }
            return m_sStringShow[iIndex];
        }
        /// <summary>
        /// The named getters read fixed slots 0 to 6 directly and skip the range check.
        /// </summary>
        public string GetResultPass()
        {
            return m_sStringShow[0];
        }
        public string GetResultFail()
        {
            return m_sStringShow[1];
        }
        public string GetResultCancel()
        {
            return m_sStringShow[2];
        }
        public string GetNoticeCharge1()
        {
            return m_sStringShow[3];
        }
        public string GetNoticeCharge2()
        {
            return m_sStringShow[4];
        }
        public string GetNoticeSecond()
        {
            return m_sStringShow[5];
        }
        public string GetNoticeResult()
        {
            return m_sStringShow[6];
        }

        private XElement Select(string xmlPath, string elementName)
        {
            XDocument doc = XDocument.Load(xmlPath);
            return doc.Element(elementName);
        }

        public void InitLanguage(string sPath, string sLanguage)
        {
            string sTemp = sLanguage;
            // A null or empty language selects the English element.
            if (sTemp == "" || sTemp == null)
            {
                sTemp = "English";
            }
            try
            {
                XElement root = Select(sPath, "Root");
                IEnumerable<XElement> Controls = root.Elements(sTemp).Elements("Control");
                // For each index from 0 to 19, every Control is scanned, so when two share an
                // index, the later one wins. The literal two-character sequence backslash-n in
                // text becomes a real newline.
                for (int i = 0; i < STRING_COUNT; i++)
                {
                    foreach (XElement work in Controls)
                    {
                        if (work.Attribute("index").Value == i.ToString())
                        {
                            m_sStringShow[i] = work.Attribute("text").Value.Replace("\\n","\n");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception blanks every slot, including ones already filled. Causes include
                // an unreadable file, a missing Root element, or a Control without an index or
                // text attribute.
                for (int i = 0; i < STRING_COUNT; i++)
                {
                    m_sStringShow[i] = "";
                }
            }
        }
    }
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // The hook is attached before any form is built, so dependencies the form loads during
            // construction can be resolved.
            currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
            try
            {
                if (args.Length > 0)
                {
                    Application.Run(new frmMain(args));
                }
                else
                {
                    Application.Run(new frmMain());
                }
            }
            catch (Exception ex)
            {
                // Any unhandled startup or run exception is logged and ends the process with exit
                // code 1.
                Logger.e(ex.ToString());
                Environment.Exit(1);
            }



        }
        static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            Assembly MyAssembly = null;

            string folder_p = "";

            AssemblyName[] referencedAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
            // The Common folder sits beside the startup folder: a startup path of X\Bin gives
            // X\Common\.
            string commonFolder = Application.StartupPath.Substring(0, Application.StartupPath.LastIndexOf('\\')) + "\\Common\\";

            foreach (AssemblyName asmName in referencedAssemblies)
            {
                // Compares only the simple name before the first comma, so any version or culture
                // of a referenced assembly resolves to the same file; a name without a comma is
                // the simple name itself.
                if (asmName.FullName.Substring(0, asmName.FullName.IndexOf(",")) == args.Name.Split(',')[0])
                {
                    folder_p = commonFolder + args.Name.Split(',')[0] + ".dll";
                    break;
                }
            }
            // If no referenced assembly matches, the handler returns null and the runtime reports
            // the load failure.
            if (!string.IsNullOrWhiteSpace(folder_p))
            {
                MyAssembly = Assembly.LoadFrom(folder_p);
            }

            return MyAssembly;
        }
    }
}

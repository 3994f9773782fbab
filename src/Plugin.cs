/*
 * Connects the worksheet functions in this assembly to the host. Initialize scans the assembly for
 * classes implementing IFunction that expose a static Arguments array, and creates one instance
 * per entry. GetTermsHandled reports their signatures, and both evaluation methods pass each
 * request to the first instance whose Info equals the requested term. Progress and errors are
 * appended to log.txt beside the assembly, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace SADEL
{
    public class Plugin : IPluginLowLevelEvaluation, IPluginHandleEvaluation, IDisposable, IPlugin, IPluginMathNumericEvaluation
    {
        #region  IPluginHandleEvaluation implementation

        private List<IFunction> _functions;

        /// <summary>
        /// Asks for write permission through a FileIOPermission demand; any exception from the
        /// demand gives false, and both log methods then skip writing.
        /// </summary>
        private bool CanWrite(string path)
        {
            var permission = new System.Security.Permissions.FileIOPermission(System.Security.Permissions.FileIOPermissionAccess.Write, path);

            try
            {
                permission.Demand();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <Summary>
        /// This method provides the plugin function information.
        /// </Summary>
        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
        {
            // Uses the session's current language abbreviation and returns one TermInfo per
            // registered instance, so manzhuk appears once per form.
            return _functions.Select(func => func.GetTermInfo(sessionProfile.CurrentLanguage.Abbr)).ToArray();
        }

        public void LogInfo(string text)
        {
            if (!CanWrite(LogFile))
                return;

            // Each line holds date, time, level tag and text, and the file is opened and appended
            // on every call.
            File.AppendAllText(LogFile, string.Format("{0} {1} [INFO ] {2}{3}",
                DateTime.Now.ToShortDateString(),
                DateTime.Now.ToLongTimeString(),
                text,
                Environment.NewLine
                ), Encoding.UTF8);
        }

        public void LogError(string text)
        {
            if (!CanWrite(LogFile))
                return;

            File.AppendAllText(LogFile, string.Format("{0} {1} [ERROR] {2}{3}",
                DateTime.Now.ToShortDateString(),
                DateTime.Now.ToLongTimeString(),
                text,
                Environment.NewLine
                ), Encoding.UTF8);
        }

        /// <summary>
        /// Builds the list of function instances; it must run before the evaluation methods, which
        /// iterate _functions.
        /// </summary>
        public void Initialize()
        {
            _functions = new List<IFunction>();

            try
            {
                // The version parts decode to a build time: Build counts days and Revision counts
                // two-second units from the base date, so Build=100 and Revision=1800 mean 100
                // days and one hour later.
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                DateTime buildDate = new DateTime(2000, 1, 1);
                buildDate = buildDate.AddDays(version.Build);
                buildDate = buildDate.AddSeconds(2 * version.Revision);

                LogInfo(string.Format("{0}, version {1}, {2} {3}", AssemblyTitle, version, buildDate.ToLongDateString(), buildDate.ToLongTimeString()));
                LogInfo("[Plugin.Initialize()] Is64Bit() = " + Is64Bit);

                foreach (Type t in Assembly.GetExecutingAssembly().GetTypes())
                {
                    // Only classes implementing IFunction are considered, and the Arguments field
                    // may be public or not but must be static.
                    if (!t.IsClass || !typeof(IFunction).IsAssignableFrom(t))
                        continue;

                    FieldInfo fi = t.GetField("Arguments", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    if (fi == null)
                        continue;

                    int[] arguments = (int[])fi.GetValue(null);

                    if (arguments == null)
                        continue;

                    foreach (int arg in arguments)
                    {
                        // Each class needs a constructor taking one int, which receives one value
                        // from Arguments.
                        IFunction func = (IFunction)Activator.CreateInstance(t, new object[] { arg });
                        _functions.Add(func);
                    }
                }

                foreach (IFunction func in _functions)
                {
                    TermInfo ti = func.GetTermInfo("ENG");
                    LogInfo(string.Format("[Plugin.Initialize()] {0}({1}) - {2}", ti.Text, ti.ArgsCount, ti.Description));
                }
            }
            catch (Exception ex)
            {
                // A failure stops discovery but keeps the instances already added, and the summary
                // line below still reports their count.
                LogError("[Plugin.Initialize()] " + ex.Message);
            }

            LogInfo(string.Format("[Plugin.Initialize()] Successfully. {0} functions loaded.", _functions.Count));
        }

        /// <summary>
        /// This method provides interpretation of the expression on which it is called.
        /// </summary>
        /// <returns><see langword="true"/> if the application will provided interpretationS;
        /// otherwise <see langword="false"/>.</returns>
        public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // Check valid usage.
            if (root.Type != TermType.Function)
            {
                return false;
            }

            // The first instance whose Info equals root handles the call and its return value is
            // passed through; if nothing matches, the result is false.
            foreach (IFunction func in _functions)
            {
                if (func.Info.Equals(root))
                {
                    return func.ExpressionEvaluation(root, args, ref context, ref result);
                }
            }

            return false;
        }

        /// <summary>
        /// This method provides the numeric evaluation of the function.
        /// </summary>
        /// <returns><see langword="true"/> if the application will provided evaluation;
        /// otherwise <see langword="false"/>.</returns>
        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Check valid usage.
            if (value.Type != TermType.Function)
            {
                return false;
            }

            // Numeric evaluation uses the same dispatch, and manzhuk answers it with true but no
            // result.
            foreach (IFunction func in _functions)
            {
                if (func.Info.Equals(value))
                {
                    return func.NumericEvaluation(value, args, ref result);
                }
            }

            return false;
        }

        #endregion
        #region  IDisposable implementation
        /// <summary>
        /// Deletes the session log and ignores any error while deleting.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (File.Exists(LogFile))
                {
                    File.Delete(LogFile);
                }
            }
            catch
            { }
        }
        #endregion

        public string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so it is converted to a local path before the directory
                // is taken.
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                return Path.GetDirectoryName(new Uri(codeBase).LocalPath);
            }
        }

        public string AssemblyTitle
        {
            get
            {
                // Get all Title attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                // If at least one was found, return it
                if (attributes.Length > 0)
                {
                    // An empty title falls through to the file name of the assembly.
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                // If no Title was found, return the name of the executable
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public string LogFile
        {
            get
            {
                return Path.Combine(AssemblyDirectory, "log.txt");
            }
        }

        public string Sadel
        {
            // Picks the 32- or 64-bit library name from the pointer size of the running process.
            get { return Path.Combine(AssemblyDirectory, string.Format("sadelib{0}.dll", Is64Bit ? "64" : "32")); }
        }

        public bool Is64Bit
        {
            get
            {
                // IntPtr is 8 bytes in a 64-bit process.
                return Marshal.SizeOf(typeof(IntPtr)) == 8;
            }
        }

        public static bool IsRunningOnMono
        {
            // True only when the Mono runtime type can be loaded.
            get { return Type.GetType("Mono.Runtime") != null; }
        }
    }
}

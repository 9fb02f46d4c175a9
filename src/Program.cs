using System;
using System.Windows.Forms;

namespace CalmeNix {
    internal static class Program {
        /// <summary>
        /// The first argument is the path of the startup instruction; null when none is given.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm(args.Length > 0 ? args[0] : null));
        }
    }
    internal static class UpdaterLocale {
        /// <summary>
        /// Fixed at build time; false selects the LanveTia names in every property below.
        /// </summary>
        internal static bool IsFixBrand => false;
        internal static bool IsEnglish => false;
        internal static string UpdaterTitle { get { return (IsFixBrand ? Text("极客非凡更新器", "GeekFix Updater") : Text("LanveTia 更新器", "LanveTia Updater")); } }
        internal static string StateDirectoryName { get { return (IsFixBrand ? "GeekFix" : "LanveTia"); } }
        internal static string TempDirectoryName { get { return (IsFixBrand ? "GeekFixUpdater" : "CalmeNix"); } }
        /// <summary>
        /// Chinese text goes first; it is returned whenever IsEnglish is false.
        /// </summary>
        internal static string Text(string chineseText, string englishText) => (IsEnglish ? englishText : chineseText);
    }
}

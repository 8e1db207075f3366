using System.Collections.Generic;
using System.Runtime.Serialization;
using Melvitia.Setup.VM;

namespace Setup.Tests
{
    /// <summary>
    /// Page view models as the main window hands them its parameters, without their views (WPF does not run under Mono).
    /// </summary>
    internal static class PageVMs
    {
        public static MainWindowVM MainWindowVM()
        {
            // Skipping the constructor builds no window or view. Only the two properties set here
            // are filled; other members stay at their defaults.
            MainWindowVM mw = (MainWindowVM)FormatterServices.GetUninitializedObject(typeof(MainWindowVM));
            typeof(MainWindowVM).GetProperty(nameof(mw.InitPars)).SetValue(mw, new InitialParameters());
            typeof(MainWindowVM).GetProperty(nameof(mw.Parameters)).SetValue(mw, new Parameters());
            return mw;
        }

        public static T Page<T>(MainWindowVM mw) where T : Melvitia.Setup.VM.Pages.PageVMBase
        {
            T page = (T)FormatterServices.GetUninitializedObject(typeof(T));
            // The field is set directly. Steps gets an empty list because the constructor that
            // would set it never runs.
            page.mainWindowVM = mw;
            typeof(Melvitia.Setup.VM.Pages.PageVMBase).GetProperty(nameof(page.Steps)).SetValue(page, new List<StepInfo>());
            return page;
        }
    }
}

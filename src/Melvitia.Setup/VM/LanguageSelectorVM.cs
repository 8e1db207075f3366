/*
 * Backs the language selection window: it builds the list of offered languages, keeps the page
 * title and button text in step with the chosen entry, and on Continue stores the chosen culture
 * in the static LanguageGlob, applies it to the UI thread, opens MainWindow and closes the
 * selector. The culture is set before MainWindow is constructed, so the wizard is created under
 * the chosen UI culture.
 */
using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.Rebranding;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace Melvitia.Setup.VM
{
    public class LanguageSelectorVM : ViewModelBase
    {
        public LanguageSelectorVM(Window window)
        {
            this.window = window;
            Languages = new List<Language>();
            Languages.Add(new Language() { LangType = LangType.English, LangName = "English", BtnContinueText = "Continue", PageTitle = "Select language", CultureInfo = new CultureInfo("en") });
            // Czech is offered unless the rebranding source names one particular company; English
            // is always added first, so index 0 below is always valid.
            if(Rebranding.Rebranding.Instance.Source.Company != Company.Dalrozo)
                Languages.Add(new Language() { LangType = LangType.Czech, LangName = "Česky", BtnContinueText = "Pokračovat", PageTitle = "Vyberte jazyk", CultureInfo = new CultureInfo("cs") });
            SelectedLanguage = this.languages[0];
            InitCmds();
        }
        private Window window;

        private List<Language> languages;

        public List<Language> Languages
        {
            get { return languages; }
            set { languages = value; OnPropertyChanged("Languages"); }
        }


        private Language selectedLanguage;

        public Language SelectedLanguage
        {
            get { return selectedLanguage; }
            set {
                selectedLanguage = value;
                OnPropertyChanged("SelectedLanguage");
                // Changing the selection copies that language's own title and button text, so the
                // selector is shown in the language being chosen; a null value would throw here.
                PageTitle = value.PageTitle;
                BtnContinueText = value.BtnContinueText;
            }
        }

        private string pageTitle;

        public string PageTitle
        {
            get { return pageTitle; }
            set {
                pageTitle = value; 
                OnPropertyChanged("PageTitle");
            }
        }

        private string btnContinueText;

        public string BtnContinueText
        {
            get { return btnContinueText; }
            set {
                btnContinueText = value;
                OnPropertyChanged("BtnContinueText");
            }
        }

        public RelayCommand CmdContinue { get; set; }

        private void InitCmds()
        {
            CmdContinue = new RelayCommand((o) => {
                // LanguageGlob keeps the culture so that other threads, such as the wizard's
                // background worker, can apply it as well.
                LanguageGlob.SelectedCulture = selectedLanguage.CultureInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = LanguageGlob.SelectedCulture;
                Window mainWindow = new MainWindow();
                mainWindow.Show();
                Application.Current.MainWindow = mainWindow;
                (window as LanguageSelector).IsClosingAllowed = true;
                window.Close();
            });
        }
    }

    public class Language
    {
        public LangType LangType { get; set; }
        public string LangName { get; set; }
        public string PageTitle { get; set; }
        public string BtnContinueText { get; set; }
        public CultureInfo CultureInfo { get; set; }
    }

    /// <summary>
    /// Process-wide store of the chosen culture, set on Continue and read again by the automatic
    /// wizard run on its worker thread.
    /// </summary>
    public static class LanguageGlob
    {
        public static CultureInfo SelectedCulture { get; set; }
    }
}

/*
 * Code-behind that only loads its XAML; WelcomePageVM sets itself as its DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Interaction logic for WelcomePageView.xaml
    /// </summary>
    public partial class WelcomePageView : UserControl
    {
        public WelcomePageView()
        {
            InitializeComponent();
        }
    }
}

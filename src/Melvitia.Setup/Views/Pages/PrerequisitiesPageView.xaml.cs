/*
 * Code-behind that only loads its XAML; PrerequisitiesVM creates it and sets itself as
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvitia.Setup.Views.Pages
{
    /// <summary>
    /// Interaction logic for PrerequisitiesPageView.xaml
    /// </summary>
    public partial class PrerequisitiesPageView : UserControl
    {
        public PrerequisitiesPageView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;
using System.Windows;
using EasySaver.ViewModel;
using System.Web.UI.WebControls;

namespace EasySaver
{
    /// <summary>
    /// Interaction logic for RecommendedProducts.xaml
    /// </summary>
    public partial class RecommendedProducts : Page
    {
        /// <summary>
        /// Builds the page from RecommendedProducts.xaml, which creates its view model as the
        /// DataContext; the host sets the item and the data-sharing preference on it.
        /// </summary>
        public RecommendedProducts()
        {
            InitializeComponent();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Ticking or unticking a product changes whether Add to Cart can run.
            ((Microsoft.Practices.Composite.Wpf.Commands.DelegateCommand<object>)((RecommendedProductsViewModel)DataContext).AddToCartCommand).RaiseCanExecuteChanged();
        }
    }
}

using System.Windows.Controls;
using Intuit.Framework.Notification.Model;
using Intuit.QBPC.Internal.Framework.Notification.Model;
using System.Windows;
using Intuit.Framework.View;
using EasySaver.ViewModel;
using Intuit.Framework.External.Controls;
using Intuit.QBPC.Framework.Controls;
using OMB;
using System.Web.UI.WebControls;

namespace EasySaver
{
    /// <summary>
    /// Interaction logic for RecommendedProducts.xaml
    /// </summary>
    public partial class RecommendedProducts : Page
    {
        /// <summary>
        /// Builds the page from RecommendedProducts.xaml. That markup declares no child elements,
        /// so the page starts empty.
        /// </summary>
        public RecommendedProducts()
        {
            InitializeComponent();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace EasySaver
{
    /// <summary>
    /// Interaction logic for SidebarEasySaver.xaml
    /// </summary>
    public partial class SidebarEasySaver : Page
    {
        /// <summary>
        /// Loads SidebarEasySaver.xaml, which shows the recommendations page in the host's sidebar.
        /// </summary>
        public SidebarEasySaver()
        {
            InitializeComponent();
        }
    }
}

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
        /// Loads SidebarEasySaver.xaml, whose markup declares no child elements.
        /// </summary>
        public SidebarEasySaver()
        {
            InitializeComponent();
        }
    }
}

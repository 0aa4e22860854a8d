// Stands in for the vendor framework's License backend view (MECF.Framework.RT.Core.Backend): shows whether KeyManager found a valid licence key.
using System.Windows;
using System.Windows.Controls;
using Aitex.Core.RT.DataCenter;

namespace MECF.Framework.RT.Core.Backend
{
    public partial class LicenseView : UserControl
    {
        public LicenseView()
        {
            InitializeComponent();
            this.IsVisibleChanged += LicenseView_IsVisibleChanged;
        }

        private void LicenseView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                LicenseState.Text = Equals(DATA.Poll("System.License.IsLicensed"), true)
                    ? "The tool is licensed."
                    : "No valid licence key: the tool is unlicensed.";
        }
    }
}

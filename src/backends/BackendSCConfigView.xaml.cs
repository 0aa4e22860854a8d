// Stands in for the vendor framework's SC backend view (MECF.Framework.RT.Core.Backend): lists the settings and changes one through SC.SetItemValue.
using System;
using System.Windows;
using System.Windows.Controls;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;

namespace MECF.Framework.RT.Core.Backend
{
    public partial class BackendSCConfigView : UserControl
    {
        public BackendSCConfigView()
        {
            InitializeComponent();
            this.IsVisibleChanged += BackendSCConfigView_IsVisibleChanged;
        }

        private void BackendSCConfigView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged fires on hiding as well as showing, so the list is reloaded only
            // when the view becomes visible.
            if (IsVisible)
                ItemList.ItemsSource = Singleton<SystemConfigManager>.Instance.GetItemList();
        }

        private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, or an item with a null RawValue, leaves the box empty.
            ValueBox.Text = (ItemList.SelectedItem as SCConfigItem)?.RawValue?.ToString();
        }

        private void Set_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, Set does nothing.
            if (!(ItemList.SelectedItem is SCConfigItem item))
                return;
            try
            {
                // If SetItemValue throws, its message goes to Status and the value shown is not
                // changed; on success Status is cleared.
                SC.SetItemValue(item.Name, ValueBox.Text);
                Status.Text = "";
            }
            catch (Exception ex)
            {
                Status.Text = ex.Message;
            }
            // Refresh runs on success and failure alike, so the list redraws the values it holds.
            ItemList.Items.Refresh();
        }
    }
}

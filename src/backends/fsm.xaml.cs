/*
 * WPF control code-behind that gives the control its own FsmViewModel and turns that view model's
 * timer on or off as the control shows and hides.
 */
using System.Windows;
using System.Windows.Controls;

namespace Virgo_DRT.Backends
{
    /// <summary>
    /// FSM.xaml 的交互逻辑
    /// </summary>
    public partial class FSMView : UserControl
    {
        public FSMView()
        {
            InitializeComponent();
            this.DataContext = new FsmViewModel();
            this.IsVisibleChanged += FSM_IsVisibleChanged;
        }

        private void FSM_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Skipped if DataContext was later replaced by another type.
            if (this.DataContext is FsmViewModel vm)
            {
                vm.EnableTimer(IsVisible);
            }
        }
    }
}

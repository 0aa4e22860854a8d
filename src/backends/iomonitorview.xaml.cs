#if WINDOWS
using System.Windows;
using System.Windows.Controls;
#endif
using System.Collections.ObjectModel;
using MECF.Framework.Common.IOCore;
using Aitex.Core.RT.IOCore;

using Aitex.Core.UI.MVVM;

namespace Virgo_DRT.Backends
{
#if WINDOWS
    /// <summary>
    /// IOView.xaml 的交互逻辑
    /// </summary>
    public partial class IOView : UserControl
    {
        public IOView()
        {
            InitializeComponent();
            this.DataContext = new IOMonitorViewModel();
            this.IsVisibleChanged += IOView_IsVisibleChanged;
        }

        private void IOView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (this.DataContext as IOMonitorViewModel).EnableTimer(this.IsVisible);
        }
    }
#endif

    public class IoValues
    {
        public ObservableCollection<NotifiableIoItem> DiItemList { get; set; }
        public ObservableCollection<NotifiableIoItem> DoItemList { get; set; }
        public ObservableCollection<NotifiableIoItem> AiItemList { get; set; }
        public ObservableCollection<NotifiableIoItem> AoItemList { get; set; }
        public IoValues(string source)
        {

            DiItemList = new ObservableCollection<NotifiableIoItem>();
            var diList = IO.GetDiList(source);
            if (null != diList)
            {
                foreach (var item in diList)
                {
                    var di = new NotifiableIoItem
                    {
                        Name = item.Name,
                        Index = item.Index,
                        Description = item.Description,
                        BoolValue = item.Value,
                        Address = item.Addr
                    };
                    DiItemList.Add(di);
                }
            }

            DoItemList = new ObservableCollection<NotifiableIoItem>();
            var doList = IO.GetDoList(source);
            if (null != doList)
            {
                foreach (var item in doList)
                {
                    var doo = new NotifiableIoItem
                    {
                        Name = item.Name,
                        Index = item.Index,
                        Description = item.Description,
                        BoolValue = item.Value,
                        Address = item.Addr
                    };
                    DoItemList.Add(doo);
                }
            }

            AiItemList = new ObservableCollection<NotifiableIoItem>();
            var aiList = IO.GetAiList(source);
            if (null != aiList)
            {
                foreach (var item in aiList)
                {
                    var ai = new NotifiableIoItem
                    {
                        Name = item.Name,
                        Index = item.Index,
                        Description = item.Description,
                        ShortValue = item.Value,
                        Address = item.Addr
                    };
                    AiItemList.Add(ai);
                }
            }

            AoItemList = new ObservableCollection<NotifiableIoItem>();
            var aoList = IO.GetAoList(source);
            if (null != aoList)
            {
                foreach (var item in aoList)
                {
                    var ao = new NotifiableIoItem
                    {
                        Name = item.Name,
                        Index = item.Index,
                        Description = item.Description,
                        ShortValue = item.Value,
                        Address = item.Addr
                    };
                    AoItemList.Add(ao);
                }
            }
        }

        public void UpdateData()
        {
            foreach (var item in DiItemList)
            {
                item.BoolValue = IO.DI[item.Name].Value;
                item.InvokePropertyChanged("BoolValue");
            }
            foreach (var item in DoItemList)
            {
                item.BoolValue = IO.DO[item.Name].Value;
            }
            foreach (var item in AiItemList)
            {
                item.ShortValue = IO.AI[item.Name].Value;
            }
            foreach (var item in AoItemList)
            {
                item.ShortValue = IO.AO[item.Name].Value;
            }
        }
    }
}

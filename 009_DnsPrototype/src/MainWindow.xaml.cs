/*
 * Forwards window lifecycle events to the view model. Closing runs its Stop command and the first
 * content render calls ViewContentRendered, both only when the DataContext is a DnsPrototypeVM.
 */
using DnsPrototype.ViewModel;
using System;
using System.Windows;

namespace DnsPrototype
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.DataContext is DnsPrototypeVM)
                ((DnsPrototypeVM)this.DataContext).Stop.Execute(null);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            if (this.DataContext is DnsPrototypeVM)
                ((DnsPrototypeVM)this.DataContext).ViewContentRendered();
        }
    }
}

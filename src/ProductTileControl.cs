/*
 * Displays a product tile whose template shows a company name, a product name and the running
 * application's version.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace OzLidarTemporalAnalyst
{
    public class ProductTileControl : Control
    {
        public static readonly DependencyProperty CompanyNameProperty;
        public static readonly DependencyProperty ProductNameProperty;

        /// <summary>
        /// Registers both properties with their default texts and points the default style key at
        /// this type, so the control takes its look from its theme style.
        /// </summary>
        static ProductTileControl()
        {
            CompanyNameProperty = DependencyProperty.Register("CompanyName", typeof(string), typeof(ProductTileControl), new FrameworkPropertyMetadata("Sample Instruments"));
            ProductNameProperty = DependencyProperty.Register("ProductName", typeof(string), typeof(ProductTileControl), new FrameworkPropertyMetadata("Product Name"));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProductTileControl), new FrameworkPropertyMetadata(typeof(ProductTileControl)));
        }

        public string CompanyName
        {
            get { return (string)GetValue(CompanyNameProperty); }
            set { SetValue(CompanyNameProperty, value); }
        }

        public string ProductName
        {
            get { return (string)GetValue(ProductNameProperty); }
            set { SetValue(ProductNameProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            TextBlock tbxVersion = Template.FindName("tbxVersion", this) as TextBlock;
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            tbxVersion.Text = string.Format("V{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }
    }
}

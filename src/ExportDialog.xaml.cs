/*
 * Asks for a file and exports the loaded raw records to it as CSV through CsvExporter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using AVORS.OzData;
using AVORS.OzDataLoader;

namespace OzLidarTemporalAnalyst
{
    /// <summary>
    /// 导出反演结果的对话框。
    /// </summary>
    public partial class ExportDialog : Window
    {
        public ExportDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 要导出的算法。
        /// </summary>
        public OzAlgrithm SelectedAlgorithms { get; set; }

        /// <summary>
        /// 要导出的原始数据。
        /// </summary>
        public IEnumerable<OzRawData> Datas { get; set; }

        /// <summary>
        /// 用于反演的数据加载器。
        /// </summary>
        public DataLoader DataLoader { get; set; }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "CSV 文件|*.csv";
            if (dlg.ShowDialog(this) != true)
                return;
            try
            {
                // UTF-8 with a BOM, so that spreadsheet programs read the Chinese header.
                using (var writer = new StreamWriter(dlg.FileName, false, Encoding.UTF8))
                {
                    CsvExporter.Write(writer, this.Datas, this.SelectedAlgorithms, this.DataLoader);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("导出失败：{0}", ex.Message), "信息", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            this.DialogResult = true;
        }
    }
}

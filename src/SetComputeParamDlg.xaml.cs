/*
 * Lets the user choose between the device's default retrieval parameters and a custom parameter
 * file (*.cpf, the XML of OzComputeParam). The custom parameters are edited in place and written
 * to the file on OK, from where the main window reads them back.
 */
using System.IO;
using System.Windows;
using AVORS.OzData;
using LidarWare.Tools;

namespace OzLidarTemporalAnalyst
{
    /// <summary>
    /// 设置反演参数的对话框。
    /// </summary>
    public partial class SetComputeParamDlg : Window
    {
        public SetComputeParamDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 是否允许把参数同步到数据来源（设备、文件或云端）。
        /// </summary>
        public bool EnableSyncParams
        {
            get { return this.cbxSync.IsEnabled; }
            set { this.cbxSync.IsEnabled = value; }
        }

        /// <summary>
        /// 使用设备默认的反演参数（否则使用 CPFFileName 中的参数）。
        /// </summary>
        public bool UseDefaultParam
        {
            get { return this.rbDefault.IsChecked == true; }
            set
            {
                this.rbDefault.IsChecked = value;
                this.rbCustom.IsChecked = !value;
            }
        }

        /// <summary>
        /// 设备默认反演参数的副本；自定义文件尚不存在时以它为初值。
        /// </summary>
        public OzComputeParam DefaultComputeParam { get; set; }

        /// <summary>
        /// 自定义反演参数文件的路径。
        /// </summary>
        public string CPFFileName
        {
            get { return this.txtFile.Text; }
            set { this.txtFile.Text = value; }
        }

        /// <summary>
        /// 用户选择了把参数同步到数据来源。
        /// </summary>
        public bool SyncParams
        {
            get { return this.cbxSync.IsEnabled && this.cbxSync.IsChecked == true; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.ShowParams();
        }

        /// <summary>
        /// 显示自定义文件中的参数；文件不存在或无法读取时显示默认参数的副本。
        /// </summary>
        private void ShowParams()
        {
            OzComputeParam param = null;
            if (File.Exists(this.CPFFileName))
            {
                try
                {
                    param = Serializer.FromXMLFile<OzComputeParam>(this.CPFFileName);
                }
                catch
                {
                }
            }
            this.gridParam.DataContext = param ?? this.DefaultComputeParam ?? new OzComputeParam();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "反演参数文件|*.cpf";
            dlg.OverwritePrompt = false;
            dlg.FileName = this.CPFFileName;
            if (dlg.ShowDialog(this) == true)
            {
                this.CPFFileName = dlg.FileName;
                this.ShowParams();
            }
        }

        /// <summary>
        /// 选择自定义参数时把编辑后的参数写入文件。
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (!this.UseDefaultParam)
            {
                if (string.IsNullOrEmpty(this.CPFFileName))
                {
                    MessageBox.Show("请选择自定义的反演参数文件", "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                File.WriteAllText(this.CPFFileName, Serializer.ToXmlString((OzComputeParam)this.gridParam.DataContext));
            }
            this.DialogResult = true;
        }
    }
}

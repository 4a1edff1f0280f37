/*
 * Loads lidar raw records and state records from a networked instrument, a SQL Server Compact data
 * file or a cloud service into a DataLoader, and writes compute parameters back to the same
 * source. The selected tab sets _modeOfLoading. Each load button checks its inputs, stores the
 * host, file or device name and DataRange, and starts a BackgroundWorker; its DoWork runs the
 * matching Load method off the UI thread. Those methods send records straight to the loader and to
 * this control's events, and queue every control change through the Dispatcher. Handlers on the
 * loader's own events, wired in OnDataLoaderChanged, drive progress text and unlock controls.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;
using ESRI.ArcGIS.Client;

namespace OzLidarTemporalAnalyst
{
    using System.ComponentModel;
    using System.Data.SqlServerCe;
    using System.IO;

    using AVORS.MatrixAuth.Data;
    using AVORS.OzData;
    using AVORS.OzDataLoader;
    using AVORS.OzDCUData;
    using AVORS.OzDCUClient;

    using DaldaRen.Controls.WPF;
    using LidarWare.Tools;
    using OzMX;
    using OzMX.DataModel;

    /// <summary>
    /// Template parts are found by name in OnApplyTemplate. Until the template has been applied,
    /// every field bound to a part is null, and a load or an Init call would fail on it.
    /// </summary>
    public class LoadDataControl : Control
    {
            /// <summary>
            /// Chooses the source for DoWork, for each loader event handler and for
            /// UploadAlgrithmParams. It starts as FromMachine and only the tab selection handler
            /// changes it. The worker thread reads it, and each handler picks the tab to update
            /// from its value at the moment the handler runs.
            /// </summary>
            private LoadDataMode _modeOfLoading = LoadDataMode.FromMachine;

        #region Control Template Elements

        /// <summary>
        /// 数据加载器
        /// </summary>
        private DataLoader _dataLoader;

        /// <summary>
        /// 加载模式选项卡
        /// </summary>
        private System.Windows.Controls.TabControl _tabModeOfLoading;

        #region 从仪器加载

        /// <summary>
        /// 从设备加载选项卡
        /// </summary>
        private System.Windows.Controls.TabItem _tabFromMachine;

        /// <summary>
        /// 信息
        /// </summary>
        private DaldaRen.Controls.WPF.InfoBoard _infoBoardFromMachine;

        /// <summary>
        /// 开始时间
        /// </summary>
        private DateTimePicker _dev_dtBegin;

        /// <summary>
        /// 结束时间
        /// </summary>
        private DateTimePicker _dev_dtEnd;

        /// <summary>
        /// 地址文本框。
        /// </summary>
        private TextBox _hostBox;

        /// <summary>
        /// 从设备加载按钮
        /// </summary>
        private Button _btnLoadFromMachine;

        /// <summary>
        /// 设备的URL
        /// </summary>
        private string _hostURL;
        #endregion

        #region 从文件加载

        /// <summary>
        /// 从文件加载选项卡
        /// </summary>
        private TabItem _tabFromFile;

        private Button _btnLoadFromFile;

        /// <summary>
        /// 打开文件按钮。
        /// </summary>
        private Button _btnFindFile;

        /// <summary>
        /// Filled by CheckDataFile from the file's records. The load uses whatever range the two
        /// pickers hold when the button is clicked.
        /// </summary>
        private DateTimePicker _file_dtBegin;

        private DateTimePicker _file_dtEnd;

        private InfoBoard _infoBoardFromFile;

        /// <summary>
        /// UploadAlgrithmParamsToFile writes to the path in this box, not to _dataFileName.
        /// </summary>
        private TextBox _txtFileName;

        /// <summary>
        /// Shows the span of record times that CheckDataFile found in the chosen file.
        /// </summary>
        private TextBlock _txtDataFileInfo;

        /// <summary>
        /// 数据文件的名称，包括路径。
        /// </summary>
        private string _dataFileName;

        /// <summary>
        /// Shows the Comment of the file's device row. CheckDataFile opens the template's expander
        /// when this comment is not empty.
        /// </summary>
        private TextBox _txtComment;

        #endregion

        #region 从云端加载

        private TabItem _tabFromCloud;

        private InfoBoard _infoBoardFromCloud;

        private DateTimePicker _cloud_dtBegin;

        private DateTimePicker _cloud_dtEnd;

        private TextBox _devNameBox;

        /// <summary>
        /// A TextBlock that shows the cloud login greeting. It is set on the first selection of the
        /// cloud tab and again after a login dialog that returns true.
        /// </summary>
        private TextBlock _userNameBox;

        private Button _btnLoadFromCloud;

        private Button _btnSetupLogin;

        /// <summary>
        /// Device name taken from the text box when the cloud button is clicked. LoadFromCloud uses
        /// this field, while UploadAlgrithmParamsToCloud reads the text box again.
        /// </summary>
        private string _devName;

        #endregion

        #endregion

        /// <remarks>
        /// 用于在线程里面执行数据加载操作.
        /// </remarks>
        private BackgroundWorker _bgwLoading;

        /// <summary>
        /// Both animations are built in OnApplyTemplate and last 0.5 s. Each of the three load
        /// methods starts fadeout on the title. The Completed handler of fadeout swaps the title
        /// text and starts fadein, so the title dims out and back in with the new source name.
        /// </summary>
        private DoubleAnimation fadeout;

        private DoubleAnimation fadein;

        /// <summary>
        /// Makes the cloud identity check in the tab handler run only on the first selection of the
        /// cloud tab in this control's lifetime.
        /// </summary>
        private bool _1stTimeChecked = false;

        static LoadDataControl()
        {
            // Sets the default style key to this type, so WPF applies the theme style keyed by
            // LoadDataControl. That style supplies the template whose named parts OnApplyTemplate
            // looks up.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LoadDataControl),
                                        new FrameworkPropertyMetadata(typeof(LoadDataControl)));
        }

        #region 事件处理程序。
        /// <summary>
        /// 原始数据加载时触发的事件。
        /// </summary>
        public event EventHandler<DataQueryRespondEventArgs> RawDataLoaded;

        /// <summary>
        /// 状态数据加载时触发的事件。
        /// </summary>
        public event EventHandler<StateQueryRespondEventArgs> StateDataLoaded;

        #endregion

        #region 属性

        /// <summary>
        /// 设置计算数据的数据加载器对象。
        /// </summary>
        public DataLoader DataLoader
        {
            // Write-only, with no getter. Assigning the instance already held does nothing. A
            // different instance is stored first, and then OnDataLoaderChanged moves the event
            // subscriptions from the old loader to the new one.
            set
            {
                if (this._dataLoader != value)
                {
                    var oldValue = this._dataLoader;

                    this._dataLoader = value;

                    OnDataLoaderChanged(oldValue, value);
                }
            }
        }

        /// <summary>
        /// 获取或设置一个值，以指示是否使用数据文件中的计算参数。
        /// </summary>
        public bool UseDefaultComputeParam { get; set; }

        /// <summary>
        /// 获取数据文件中的默认反演参数
        /// </summary>
        public OzComputeParam DefaultComputeParam { get; set; }

        /// <summary>
        /// 获取查询数据的日期时间范围。
        /// </summary>
        public DateTimeRange DataRange { get; set; }

        #endregion

        /// <summary>
        /// 在重写模板的应用程序时返回。
        /// </summary>
        public override void OnApplyTemplate()
        {
            #region 从设备加载页面

            // Each part is found by its template name and cast with as. A missing or mistyped part
            // therefore yields null and fails at its first use; for the buttons, that use is
            // attaching the Click handlers below.
            _tabModeOfLoading = this.Template.FindName("tabModeOfLoading", this) as TabControl;

            _tabFromMachine = this.Template.FindName("tabFromMachine", this) as TabItem;
            _tabFromFile = this.Template.FindName("tabFromFile", this) as TabItem;
            _tabFromCloud = this.Template.FindName("tabFromCloud", this) as TabItem;

            _hostBox = this.Template.FindName("txtHost", this) as TextBox;
            // Restores the last instrument address, which btnLoadFromMachine_Click saves back to
            // the same setting.
            _hostBox.Text = Properties.Settings.Default.TerminalAddress;

            _infoBoardFromMachine = this.Template.FindName("infoBoardFromMachine", this) as InfoBoard;

            _dev_dtBegin = this.Template.FindName("Dev_dtBeginPicker", this) as DateTimePicker;
            _dev_dtEnd = this.Template.FindName("Dev_dtEndPicker", this) as DateTimePicker;

            _btnLoadFromMachine = this.Template.FindName("btnLoadFromMachin", this) as Button;
            _btnLoadFromMachine.Click += this.btnLoadFromMachine_Click;
            #endregion

            #region 从文件加载页面
            // The file tab's parts are looked up the same way. Its buttons get their handlers
            // after all lookups for the tab are done.
            _btnLoadFromFile = this.Template.FindName("btnLoadFromFile", this) as Button;
            _btnFindFile = this.Template.FindName("btnOpenFile", this) as Button;


            _file_dtBegin = this.Template.FindName("File_dtBeginPicker", this) as DateTimePicker;
            _file_dtEnd = this.Template.FindName("File_dtEndPicker", this) as DateTimePicker;

            _infoBoardFromFile = this.Template.FindName("infoBoardFromFile", this) as InfoBoard;

            _txtFileName = this.Template.FindName("txtFileName", this) as TextBox;
            _txtDataFileInfo = this.Template.FindName("txtDataFileInfo", this) as TextBlock;

           _txtComment = this.Template.FindName("txtComment", this) as TextBox;


            _btnLoadFromFile.Click += this.btnLoadFromFile_Click;
            _btnFindFile.Click += this.btnFindFile_Click;
            #endregion 

            #region 从云端加载页面

            // Cloud tab parts. The user name element is a TextBlock, so it only displays the
            // greeting and cannot be edited.
            _devNameBox = this.Template.FindName("txtDevName", this) as TextBox;
            _userNameBox = this.Template.FindName("txtUserName", this) as TextBlock;

            _infoBoardFromCloud = this.Template.FindName("infoBoardFromCloud", this) as InfoBoard;

            _cloud_dtBegin  = this.Template.FindName("cloud_dtBeginPicker", this) as DateTimePicker;
            _cloud_dtEnd = this.Template.FindName("cloud_dtEndPicker", this) as DateTimePicker;


            _btnLoadFromCloud = this.Template.FindName("btnLoadFromCloud", this) as Button;
            _btnSetupLogin = this.Template.FindName("btnStupLogin", this) as Button;

            _btnLoadFromCloud.Click += this.btnLoadFromCloud_Click;
            _btnSetupLogin.Click += this._btnSetupLogin_Click;
            #endregion

            // Tab changes drive _modeOfLoading. Until the first change, the mode stays at its
            // FromMachine default.
            _tabModeOfLoading.SelectionChanged += this._tabModeOfLoading_SelectionChanged;

            // The title TextBlock is not kept in a field. fadeout_Completed and each load method
            // look it up again by name.
            var txtTitle = this.Template.FindName("txtTitle", this) as TextBlock;

            fadeout = new DoubleAnimation();
            fadeout.To = 0;
            fadeout.Duration = new Duration(TimeSpan.FromSeconds(0.5));

            // Storyboard.SetTarget only records a target. The animations actually run through
            // BeginAnimation calls on the title element.
            Storyboard.SetTarget(fadeout, txtTitle);

            // Starting fadein from fadeout's completion is what lets the title text change while
            // the title is invisible.
            fadeout.Completed += fadeout_Completed;

            fadein = new DoubleAnimation();
            fadein.To = 1;
            fadein.Duration = new Duration(TimeSpan.FromSeconds(0.5));

            Storyboard.SetTarget(fadein, txtTitle);
        }

        void _tabModeOfLoading_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Indexes 0, 1 and 2 map to instrument, file and cloud. Any other index leaves the
            // mode as it was.
            switch (this._tabModeOfLoading.SelectedIndex)
            {
                case 0:
                    this._modeOfLoading = LoadDataMode.FromMachine;
                    break;
                case 1:
                    this._modeOfLoading = LoadDataMode.FromFile;
                    break;
                case 2:
                    this._modeOfLoading = LoadDataMode.FromCloud;
                    
                    if (this._1stTimeChecked == false)
                    {
                        // CheckIDInfo decides whether the label greets the stored user by UserName
                        // or asks for a login. The check runs on the UI thread, inside the
                        // selection event.
                        var mx = new MXProxy();
                        if (mx.CheckIDInfo())
                        {
                            this._userNameBox.Text = string.Format("欢迎, {0}", mx.UserName);
                        }
                        else
                        {
                            this._userNameBox.Text = "需要用户信息登录云端。";
                        }

                        // Set even when the check fails, so a failed check is not repeated on
                        // later visits to the cloud tab.
                        this._1stTimeChecked = true;
                    }
                    break;
            }
        }

        private void btnLoadFromMachine_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs on the UI thread with message boxes and returns before any worker is
            // created. An empty address also moves focus back to the address box.
            if (string.IsNullOrEmpty(this._hostBox.Text))
            {
                System.Windows.MessageBox.Show("请输入雷达设备地址", "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this._hostBox.Focus();
                return;
            }

            if (!this._dev_dtBegin.SelectedDateTime.HasValue || !this._dev_dtEnd.SelectedDateTime.HasValue)
            {
                System.Windows.MessageBox.Show("请选择要查看的日期", "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // Equal start and end times pass. Only a start later than the end is refused.
            if (this._dev_dtBegin.SelectedDateTime.Value > this._dev_dtEnd.SelectedDateTime.Value)
            {
                System.Windows.MessageBox.Show("请检查输入的日期", "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // The worker reads these fields rather than the controls, so the values are fixed when
            // the button is clicked.
            this._hostURL = this._hostBox.Text;
            this.DataRange = new DateTimeRange()
                                 {
                                     StartTime = this._dev_dtBegin.SelectedDateTime.Value,
                                     EndTime = this._dev_dtEnd.SelectedDateTime.Value
                                 };

            // The address is saved before any connection is tried, so an unreachable address is
            // still remembered for the next start.
            Properties.Settings.Default.TerminalAddress = this._hostURL;
            Properties.Settings.Default.Save();

            // A new worker is created per click. Controls are restored by the loader's events, by
            // the failure branches of the load methods, or by the completion handler on an exception.
            this._bgwLoading = new BackgroundWorker();

            this._bgwLoading.DoWork += this._bgwLoading_DoWork;
            this._bgwLoading.RunWorkerCompleted += this._bgwLoading_RunWorkerCompleted;
            this._bgwLoading.RunWorkerAsync();
        }

        private void btnFindFile_Click(object sender, RoutedEventArgs e)
        {

            // Uses the Windows Forms file dialog. Only files with the .ozr extension are offered.
            System.Windows.Forms.OpenFileDialog openfile = new System.Windows.Forms.OpenFileDialog();
            openfile.Filter = "O3 Lidar 数据文件|*.ozr";

            if (openfile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _txtFileName.Text = openfile.FileName;

                // _dataFileName is set before CheckDataFile because the check's worker reads that
                // field, not the text box.
                this._dataFileName = this._txtFileName.Text;

                this.CheckDataFile();
            }
        }

        private void btnLoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            // File tab validation reports on the info board instead of a message box. The checks
            // run in order: a name is given, the file exists, both dates are chosen, and the start
            // is not after the end.
            if (string.IsNullOrEmpty(this._txtFileName.Text))
            {
                this._infoBoardFromFile.State = InfoBoardState.Negative;
                this._infoBoardFromFile.Infomation = "请选择要导入的数据文件";

                return;
            }

            if (!File.Exists(this._txtFileName.Text))
            {
                this._infoBoardFromFile.State = InfoBoardState.Negative;
                this._infoBoardFromFile.Infomation = "要导入的文件不存在";

                return;
            }


            if (!this._file_dtBegin.SelectedDateTime.HasValue || !this._file_dtEnd.SelectedDateTime.HasValue)
            {
                this._infoBoardFromFile.State = InfoBoardState.Negative;
                this._infoBoardFromFile.Infomation = "请选择要查看的日期";
                return;
            }

            if (this._file_dtBegin.SelectedDateTime.Value > this._file_dtEnd.SelectedDateTime.Value)
            {
                this._infoBoardFromFile.State = InfoBoardState.Negative;
                this._infoBoardFromFile.Infomation = "输入的日期不正确";
                return;
            }

            // The name is taken from the box again, so a path typed by hand can be loaded without
            // the file dialog. CheckDataFile is not run again for it.
            this._dataFileName = this._txtFileName.Text;
            this.DataRange = new DateTimeRange()
            {
                StartTime = this._file_dtBegin.SelectedDateTime.Value,
                EndTime = this._file_dtEnd.SelectedDateTime.Value
            };


            // Same start sequence as the instrument button. DoWork goes to LoadFromFile because
            // the file tab set the mode.
            this._bgwLoading = new BackgroundWorker();

            this._bgwLoading.DoWork += this._bgwLoading_DoWork;
            this._bgwLoading.RunWorkerCompleted += this._bgwLoading_RunWorkerCompleted;
            this._bgwLoading.RunWorkerAsync();
        }

        private void btnLoadFromCloud_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this._devNameBox.Text))
            {
                System.Windows.MessageBox.Show("请输入雷达设备名称", "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this._devNameBox.Focus();
                return;
            }

            if (!this._cloud_dtBegin.SelectedDateTime.HasValue || !this._cloud_dtEnd.SelectedDateTime.HasValue)
            {
                System.Windows.MessageBox.Show("请选择要查看的日期", "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (this._cloud_dtBegin.SelectedDateTime.Value > this._cloud_dtEnd.SelectedDateTime.Value)
            {
                System.Windows.MessageBox.Show("请检查输入的日期", "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // LoadFromCloud reads _devName and DataRange on the worker thread, so both are
            // captured before the worker starts.
            this._devName = this._devNameBox.Text;
            this.DataRange = new DateTimeRange()
                {
                    StartTime = this._cloud_dtBegin.SelectedDateTime.Value,
                    EndTime = this._cloud_dtEnd.SelectedDateTime.Value
                };

            this._bgwLoading = new BackgroundWorker();

            this._bgwLoading.DoWork += this._bgwLoading_DoWork;
            this._bgwLoading.RunWorkerCompleted += this._bgwLoading_RunWorkerCompleted;
            this._bgwLoading.RunWorkerAsync();
        }

        void fadeout_Completed(object sender, EventArgs e)
        {
            // Runs when the title has faded to zero opacity. The text is chosen from the mode at
            // the end of the fade, not at its start.
            var txtTitle = this.Template.FindName("txtTitle", this) as TextBlock;
            switch (this._modeOfLoading)
            {
                case LoadDataMode.FromMachine:
                    txtTitle.Text = "仪器";
                    break;
                case LoadDataMode.FromFile:
                    txtTitle.Text = "文件";
                    break;
                case LoadDataMode.FromCloud:
                    txtTitle.Text = "云端";
                    break;
            }

            // Fading back in after the text swap completes the title change started by the load
            // methods.
            txtTitle.BeginAnimation(OpacityProperty, this.fadein);
        }

        private void _bgwLoading_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread. The mode is read at this moment, so ForceLoad also
            // loads from the tab that is active when its worker runs.
            switch (this._modeOfLoading)
            {
                case LoadDataMode.FromMachine:
                    this.LoadFromMachine();
                    break;
                case LoadDataMode.FromFile:
                    this.LoadFromFile();
                    break;
                case LoadDataMode.FromCloud:
                    this.LoadFromCloud();
                    break;
            }
        }

        /// <summary>
        /// Runs on the UI thread when a load or a file check ends. An exception it threw re-enables
        /// the active tab as the end of a download does, and is then shown on that tab's board.
        /// </summary>
        private void _bgwLoading_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Normal completion does nothing here. The loader's events and the failure branches of
            // the load methods have already set the board.
            if (e.Error == null)
                return;

            // Called directly rather than raised by the loader, and it only queues the unlock of
            // the active tab. The error message is queued after it, so the error text replaces the
            // in-progress text that the unlock writes.
            this.DataLoader_DownloadingDataEnd(this, EventArgs.Empty);
            this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    // Picks the board of the mode that is current when the completion runs.
                    var infoBoard = this._modeOfLoading == LoadDataMode.FromMachine ? this._infoBoardFromMachine
                                  : this._modeOfLoading == LoadDataMode.FromFile ? this._infoBoardFromFile : this._infoBoardFromCloud;
                    infoBoard.State = InfoBoardState.Error;
                    infoBoard.Infomation = string.Format("加载失败：{0}", e.Error.Message);
                }));
        }

        /// <summary>
        /// Runs on the worker thread. The control lock and the connecting message are queued, not
        /// awaited, so Connect below may begin before they appear on screen.
        /// </summary>
        private void LoadFromMachine()
        {
            this.Dispatcher.BeginInvoke(new Action(
                   () =>
                   {
                       var txtTitle = this.Template.FindName("txtTitle", this) as TextBlock;
                       txtTitle.BeginAnimation(OpacityProperty, this.fadeout);


                       this._tabFromFile.IsEnabled = false;
                       this._tabFromCloud.IsEnabled = false;

                       this._btnLoadFromMachine.IsEnabled = false;
                       this._hostBox.IsEnabled = false;

                       this._dev_dtBegin.IsEnabled = false;
                       this._dev_dtEnd.IsEnabled = false;

                       this._infoBoardFromMachine.State = InfoBoardState.Progressing;
                       this._infoBoardFromMachine.Infomation = "正在连接设备 ... ";
                   }));

            // The shared proxy's URL is replaced on each load with the address captured at click
            // time.
            OzDevProxy.Instance.URLString = this._hostURL;

            var connected = OzDevProxy.Instance.Connect();

            try
            {
                if (connected)
                {
                    // The loader is cleared only after a successful connect. A failed connect
                    // therefore leaves the loader's earlier data in place.
                    this._dataLoader.ClearData();
                    this._dataLoader.DevID = OzDevProxy.Instance.DevID;
                    this._dataLoader.DevName = OzDevProxy.Instance.DevName;

                    // DefaultComputeParam always takes the device's parameters. The loader uses
                    // them only when UseDefaultComputeParam is true; otherwise it keeps the
                    // ComputeParam it already had.
                    var param = OzDevProxy.Instance.ComputeParam;
                    this.DefaultComputeParam = param;
                    if (this.UseDefaultComputeParam)
                        this._dataLoader.ComputeParam = param;


                    // Raw records are drained first and state records second, both between
                    // BeginLoadingRawData and EndLoadingRawData. A null from GetNextOzData marks
                    // the end of the raw query.
                    this._dataLoader.BeginLoadingRawData();
                    OzDevProxy.Instance.BeginQueryData(this.DataRange.StartTime, this.DataRange.EndTime);

                    OzRawData data = null;
                    do
                    {
                        data = OzDevProxy.Instance.GetNextOzData();
                        if (data != null)
                        {
                            this._dataLoader.AddRawData(data);

                            // Raised on the worker thread, once per record, right after the loader
                            // has received it. Subscribers therefore run off the UI thread.
                            if (RawDataLoaded!=null)
                                RawDataLoaded(this, new DataQueryRespondEventArgs() { Data = data });

                        }
                    }
                    while (data != null);


                    // The state query uses the same start and end times as the raw query. A null
                    // from GetNextOzStateData ends the loop.
                    OzDevProxy.Instance.BeginQueryStateData(this.DataRange.StartTime, this.DataRange.EndTime);
                    LidarStateData state = null;

                    do
                    {
                        state = OzDevProxy.Instance.GetNextOzStateData();
                        if (state != null)
                        {
                            this._dataLoader.AddLidarStateData(state);

                            if (StateDataLoaded != null)
                                StateDataLoaded(this, new StateQueryRespondEventArgs() { State = state });

                        }

                    }
                    while (state != null);

                    // If a query throws, EndLoadingRawData is skipped. The exception reaches
                    // RunWorkerCompleted after the finally block has disconnected.
                    this._dataLoader.EndLoadingRawData();
                }
                else
                {
                    // Failed connect: nothing was sent to the loader, so no loader event will
                    // unlock the tab. This branch re-enables the instrument tab itself and reports
                    // the network error.
                    this.Dispatcher.BeginInvoke(new Action(
                           () =>
                           {
                               this._tabFromFile.IsEnabled = true;
                               this._tabFromCloud.IsEnabled = true;

                               this._btnLoadFromMachine.IsEnabled = true;
                               this._hostBox.IsEnabled = true;

                               this._dev_dtBegin.IsEnabled = true;
                               this._dev_dtEnd.IsEnabled = true;

                               this._infoBoardFromMachine.State = InfoBoardState.Error;
                               this._infoBoardFromMachine.Infomation = "连接设备未成功，请检查网络";
                           }));
                }
            }
            finally
            {
                // Reached after a successful connect, a failed one, and an exception while
                // querying. OzDevProxy.Instance is one shared instance that
                // UploadAlgrithmParamsToMachine also uses.
                OzDevProxy.Instance.Disconnect();
            }
        }

        private void LoadFromFile()
        {
            // This start only fades the title and sets the board. Controls on the file tab are
            // locked by the loader event handlers, or earlier by CheckDataFile.
            this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    var txtTitle = this.Template.FindName("txtTitle", this) as TextBlock;
                    txtTitle.BeginAnimation(OpacityProperty, this.fadeout);

                    this._infoBoardFromFile.State = InfoBoardState.Progressing;
                    this._infoBoardFromFile.Infomation = "验证文件 ... ";
                }));


            // The loader is cleared before the file is opened. An unreadable file, or one with no
            // device row, still leaves the loader empty.
            this._dataLoader.ClearData();

            // Builds a SQL Server Compact connection string with the chosen file as data source.
            // CheckDataFile and UploadAlgrithmParamsToFile use the same builder settings.
            var dbConn = new SqlCeConnectionStringBuilder();
            dbConn.TempFileMaxSize = 1024;
            dbConn.MaxDatabaseSize = 1024;
            dbConn.DataSource = this._dataFileName;


            // The connection is disposed after the context, also when the load throws.
            var conn = new SqlCeConnection();
            conn.ConnectionString = dbConn.ConnectionString;
            using (conn)
            using (var data = new OzRawDBFile(conn))
            {
                // SingleOrDefault gives null for an empty device table and throws if the table has
                // more than one row. A throw ends the worker and is reported by
                // RunWorkerCompleted.
                var dev = data.Oz_dev.SingleOrDefault();

                if (dev != null)
                {
                    this.Dispatcher.BeginInvoke(new Action(
                       () =>
                       {
                           this._infoBoardFromFile.State = InfoBoardState.Progressing;
                           this._infoBoardFromFile.Infomation = "加载数据 ... ";
                       }));

                    // Device ID and name are given to the loader inside the loading bracket, after
                    // it has been opened.
                    this._dataLoader.BeginLoadingRawData();

                    this._dataLoader.DevID = dev.DevID;
                    this._dataLoader.DevName = dev.DevName;

                   OzComputeParam param;
                    // A device row without stored parameters yields a new default OzComputeParam
                    // instead of null, so DefaultComputeParam is always set on this path.
                    if (string.IsNullOrEmpty(dev.ComputingParam))
                        param = new OzComputeParam();
                    else
                        param = Serializer.FromXmlString<OzComputeParam>(dev.ComputingParam);
                    this.DefaultComputeParam = param;
                    if (this.UseDefaultComputeParam)
                        this._dataLoader.ComputeParam = param;


                    // Both bounds are inclusive and records come in time order. With a range of
                    // 10:00 to 11:00, a record stamped exactly 11:00 is loaded.
                    var rawData = from raw in data.Oz_raw
                                  where raw.AcquiredAt >= DataRange.StartTime && raw.AcquiredAt <= DataRange.EndTime
                                  orderby raw.AcquiredAt
                                  select raw;
                    foreach (var raw in rawData)
                    {
                        // Maps each row to an OzRawData, passing the three channel columns through
                        // Helper.ToFloatArray. A latitude of exactly zero counts as no position
                        // and gives a null Location, whatever the longitude.
                        var ozRawData = new OzRawData()
                        {
                            AcquiredAt = raw.AcquiredAt,

                            AccCount = raw.Acc_count,
                            Location = (raw.Latitude == 0f) ? null : new GeoLocation(raw.Longitude, raw.Latitude, raw.Altitude),
                            Baro = raw.Baro,
                            CH266 = Helper.ToFloatArray(raw.Ch_266),
                            CH289 = Helper.ToFloatArray(raw.Ch_289),
                            CH316 = Helper.ToFloatArray(raw.Ch_316),
                            DevHumidity = raw.DevHumidity,
                            DevTemperature = raw.DevTemperature,
                            Energy266 = raw.Energy_266,
                            Energy289 = raw.Energy_289,
                            Energy316 = raw.Energy_316,
                            Humidity = raw.Humidity,
                            Temperature = raw.Temperature,
                            Resolution = raw.Resolution,
                            WindDirection = raw.Wd,
                            WindSpeed = raw.Ws,
                        };

                        // As on the other paths, the loader receives the record before
                        // RawDataLoaded subscribers see it, and both happen on the worker thread.
                        this._dataLoader.AddRawData(ozRawData);
                        if (RawDataLoaded != null)
                            RawDataLoaded(this, new DataQueryRespondEventArgs() { Data = ozRawData });
                    }

                   // State rows use the same inclusive, time-ordered range filter as the raw rows.
                   var stateData = from s in data.Oz_running_param
                                   where s.AcquiredAt >= DataRange.StartTime && s.AcquiredAt <= DataRange.EndTime
                                   orderby s.AcquiredAt
                                   select s;

                    foreach (var sd in stateData)
                    {
                        // Copies the running-parameter row into the same LidarStateData type the
                        // instrument and cloud paths produce.
                        var lsd = new AVORS.OzDCUData.LidarStateData()
                        {
                            AcquiredAt = sd.AcquiredAt,
                            GasPressure = sd.Gas_pressure,
                            LaserEnergy = sd.Laser_energy,
                            DeviceHumidity = sd.Dev_humidity,
                            DeviceTemperature = sd.Dev_temperature,
                            Humidity = sd.Env_humidity,
                            Temperature = sd.Env_temperature,
                            Baro = sd.Env_baro,
                            WindDirection = sd.Env_wind_direction,
                            WindSpeed = sd.Env_wind_speed,

                            CoolerTemperature = sd.Cooler_temperature,
                            CrystalTemperature = sd.Crystal_temperature,
                            DevConsumption = sd.Dev_Consumption,
                        };

                        this._dataLoader.AddLidarStateData(lsd);
                        if (StateDataLoaded != null)
                            StateDataLoaded(this, new StateQueryRespondEventArgs() { State = lsd });
                    }

                    // Closes the loading bracket after the raw records and then the state records
                    // have been added.
                    this._dataLoader.EndLoadingRawData();
                }
                else
                {
                    // No device row: the board shows a negative message, and this branch does not
                    // change any control's enabled state.
                    this.Dispatcher.BeginInvoke(new Action(
                       () =>
                       {
                           this._infoBoardFromFile.State = InfoBoardState.Negative;
                           this._infoBoardFromFile.Infomation = "无法找到设备信息，请重新选择文件";
                       }));
                }
            }
        }

        /// <summary>
        /// Checks the chosen file on its own BackgroundWorker, separate from _bgwLoading, and
        /// proposes a date range from its records. Controls are locked at the start of DoWork and
        /// the unlock is queued at its end. If DoWork throws, the unlock is skipped; the shared
        /// completion handler then unlocks the current tab and shows the error on that tab's board.
        /// </summary>
        private void CheckDataFile()
        {
            var bgw = new BackgroundWorker();
            bgw.DoWork += (sender, obj) =>
                    {
                        this.Dispatcher.BeginInvoke(new Action(
                               () =>
                               {
                                   this._tabFromMachine.IsEnabled = false;
                                   this._tabFromCloud.IsEnabled  = false;

                                   this._btnFindFile.IsEnabled = false;

                                   this._file_dtBegin.IsEnabled = false;
                                   this._file_dtEnd.IsEnabled = false;

                                   this._btnLoadFromFile.IsEnabled = false;
                                   
                                   this._infoBoardFromFile.State = InfoBoardState.Progressing;
                                   this._infoBoardFromFile.Infomation = "验证文件 ... ";
                               }));
 
                        // Same connection settings as LoadFromFile. The connection is opened only
                        // for this check and disposed at the end of the using blocks.
                        var dbConn = new SqlCeConnectionStringBuilder();
                        dbConn.TempFileMaxSize = 1024;
                        dbConn.MaxDatabaseSize = 1024;
                        dbConn.DataSource = this._dataFileName;

                        using (var conn = new SqlCeConnection(dbConn.ConnectionString))
                        {
                            using (var data = new OzRawDBFile(conn))
                            {
                                // Null for an empty device table. More than one device row throws
                                // and reaches the completion handler.
                                var dev = data.Oz_dev.SingleOrDefault();
                                // A file with no raw records has no range to offer.
                                if (dev != null && data.Oz_raw.Any())
                                {
                                        // Every AcquiredAt value is read into memory. The first
                                        // and last elements, in the order the query returns them,
                                        // become the proposed range.
                                        var dates = data.Oz_raw.Select(r => r.AcquiredAt).ToArray();

                                        var firstDate = dates.First();
                                        var lastDate = dates.Last();

                                        this.Dispatcher.BeginInvoke(new Action(
                                           () =>
                                           {
                                               this._txtDataFileInfo.Text = string.Format("从 {0} 至 {1}", firstDate.ToString("f"), lastDate.ToString("f"));

                                               this._file_dtBegin.SelectedDateTime = firstDate;
                                               // The end is set one minute after the last record
                                               // time, so the proposed range reaches past the final
                                               // timestamp. For example, a last record at 10:30:15
                                               // gives 10:31:15.
                                               this._file_dtEnd.SelectedDateTime = lastDate.AddMinutes(1d);

                                               // The device comment is shown as it is stored; the
                                               // expander opens only when the comment text is not
                                               // empty.
                                               this._txtComment.Text = dev.Comment;

                                               if (!string.IsNullOrEmpty(this._txtComment.Text))
                                               {
                                                   var expander = this.Template.FindName("expander", this) as Expander;
                                                   expander.IsExpanded = true;
                                               }

                                               // A positive board here means the file has a device
                                               // row and at least one raw record, not that the
                                               // proposed range holds data.
                                               this._infoBoardFromFile.State = InfoBoardState.Positive;
                                               this._infoBoardFromFile.Infomation = "验证通过，可以加载";
                                           }));
                                }
                                else
                                {
                                    this.Dispatcher.BeginInvoke(new Action(
                                           () =>
                                           {
                                               this._infoBoardFromFile.State = InfoBoardState.Negative;
                                               // Two failures share this branch: no device row, or
                                               // a device row with no raw records.
                                               this._infoBoardFromFile.Infomation = dev == null ? "无法找到设备信息，请重新选择文件" : "所选文件没有数据";
                                           }));
                                }
                            }
                        }

                        // Queued after the result message, on both the success and the failure
                        // branch. The dispatcher therefore unlocks the controls only after the
                        // board has been updated.
                        this.Dispatcher.BeginInvoke(new Action(
                            () =>
                            {
                                this._tabFromMachine.IsEnabled = true;
                                this._tabFromCloud.IsEnabled = true;

                                this._btnFindFile.IsEnabled = true;

                                this._file_dtBegin.IsEnabled = true;
                                this._file_dtEnd.IsEnabled = true;

                                this._btnLoadFromFile.IsEnabled = true;
                            }));

                    };
            // Shares the load completion handler, so a check that throws is reported the same way
            // as a failed load.
            bgw.RunWorkerCompleted += this._bgwLoading_RunWorkerCompleted;
            bgw.RunWorkerAsync();
        }

        private void _btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            // Runs on the UI thread. The dialog starts with OK or NoLoginInfo, depending on
            // whether the stored identity checks out against the configured cloud server.
            var dlg = new OzMX.LoginSetupDlg();

            var mx = new OzMX.MXProxy();
            mx.ServiceURL = OzLidarTemporalAnalyst.Properties.Settings.Default.CloudServer;
            
            dlg.MXClient = mx;

            if (mx.CheckIDInfo())
                dlg.InitReason = LoginResult.OK;
            else
                dlg.InitReason = LoginResult.NoLoginInfo;

            var dlgResult = dlg.ShowDialog();
            // ShowDialog returns a nullable bool. Only true updates the greeting.
            if (dlgResult == true)
            {
                this._userNameBox.Text = string.Format("欢迎，{0}", mx.UserName);
            }

            // The proxy is logged out whatever the dialog returned; it exists only for this
            // dialog.
            mx.Logout();
            mx = null;
        }

        /// <summary>
        /// Runs on the worker thread. It queues the lock of the cloud tab, including the login
        /// button, then connects with a new MXProxy to the configured CloudServer.
        /// </summary>
        private void LoadFromCloud()
        {
            this.Dispatcher.BeginInvoke(new Action(
                   () =>
                   {
                       var txtTitle = this.Template.FindName("txtTitle", this) as TextBlock;
                       txtTitle.BeginAnimation(OpacityProperty, this.fadeout);

                       this._tabFromMachine.IsEnabled = false;
                       this._tabFromFile.IsEnabled = false;

                       this._btnLoadFromCloud.IsEnabled = false;
                       this._devNameBox.IsEnabled = false;

                       this._cloud_dtBegin.IsEnabled = false;
                       this._cloud_dtEnd.IsEnabled = false;

                       this._btnSetupLogin.IsEnabled = false;

                       this._infoBoardFromCloud.State = InfoBoardState.Progressing;
                       this._infoBoardFromCloud.Infomation = "正在连接云端 ... ";
                   }));

            var proxy = new OzMX.MXProxy();
            proxy.ServiceURL = OzLidarTemporalAnalyst.Properties.Settings.Default.CloudServer;

            var result = proxy.Connect();
            // On a failed connect, Dispatcher.Invoke makes the worker wait while a login dialog
            // runs modally on the UI thread. result takes the dialog's InitReason only when the
            // dialog returns true; otherwise the original failure stays.
            if (result != LoginResult.OK)
            {
                this.Dispatcher.Invoke((Action)(() =>
                {
                    var dlg = new OzMX.LoginSetupDlg();
                    dlg.MXClient = proxy;
                    var dlgResult = dlg.ShowDialog();
                    if (dlgResult == true)
                        result = dlg.InitReason;
                }));
            }

            if (result == LoginResult.OK)
            {
                // The device is looked up by the name captured at click time. A null answer leads
                // to the device-does-not-exist branch.
                var lidarInfo = proxy.Client.AccessLidar(this._devName, 1);
                if (lidarInfo != null)
                {
                    this._dataLoader.DevID = lidarInfo.DevID;
                    this._dataLoader.DevName = lidarInfo.DevName;

                    // Parameters are requested for the end of the range. As on the other paths,
                    // DefaultComputeParam always takes them and the loader takes them only when
                    // UseDefaultComputeParam is set.
                    var param = proxy.Client.GetComputeParam(this.DataRange.EndTime);
                    this.DefaultComputeParam = param;
                    if (this.UseDefaultComputeParam)
                        this._dataLoader.ComputeParam = param;

                // Loader data is cleared right before the loading bracket opens, after the device
                // identity has been set.
                this._dataLoader.ClearData();
                this._dataLoader.BeginLoadingRawData();

                // BoundType.Closed is passed to the query and to each fetch. A null record ends
                // each loop, raw records first and then state records.
                proxy.Client.BeginQueryOzRawData(this.DataRange.StartTime, this.DataRange.EndTime, BoundType.Closed);
                    OzDataRawBin ozData = null;
                    do
                    {
                        ozData = proxy.Client.GetNextOzRawData(BoundType.Closed);
                        if (ozData != null)
                        {
                            // Cloud records arrive as OzDataRawBin and are converted with
                            // ToOzRawData before they reach the loader and RawDataLoaded.
                            var data = ozData.ToOzRawData();
                            this._dataLoader.AddRawData(data);

                            if (RawDataLoaded != null)
                                RawDataLoaded(this, new DataQueryRespondEventArgs() { Data = data });
                        }
                    }
                    while (ozData != null);


                    proxy.Client.BeginQueryLidarStateData(this.DataRange.StartTime, this.DataRange.EndTime, BoundType.Closed);
                    LidarStateData state = null;

                    do
                    {
                        state = proxy.Client.GetNextLidarStateData(BoundType.Closed);
                        if (state != null)
                        {
                            this._dataLoader.AddLidarStateData(state);

                            if (StateDataLoaded != null)
                                StateDataLoaded(this, new StateQueryRespondEventArgs() { State = state });

                        }

                    }
                    while (state != null);
    
                    // The bracket is closed only on the path where the device was found.
                    this._dataLoader.EndLoadingRawData();
                }
                else
                {
                    // Unknown device: nothing was loaded, so no loader event will unlock the tab.
                    // This branch restores every cloud control, the login button included.
                    this.Dispatcher.BeginInvoke(new Action(
                       () =>
                       {
                           this._tabFromMachine.IsEnabled = true;
                           this._tabFromFile.IsEnabled = true;

                           this._btnLoadFromCloud.IsEnabled = true;
                           this._devNameBox.IsEnabled = true;

                           this._cloud_dtBegin.IsEnabled = true;
                           this._cloud_dtEnd.IsEnabled = true;

                           this._btnSetupLogin.IsEnabled = true;


                           this._infoBoardFromCloud.State = InfoBoardState.Error;
                           this._infoBoardFromCloud.Infomation = "请求的设备不存在";
                       }));
                }
            }
            else
            {
                // Login failure: the board shows the LoginResult's enum name as its text.
                this.Dispatcher.BeginInvoke(new Action(
                   () =>
                   {
                       this._tabFromMachine.IsEnabled = true;
                       this._tabFromFile.IsEnabled = true;

                       this._btnLoadFromCloud.IsEnabled = true;
                       this._devNameBox.IsEnabled = true;

                       this._cloud_dtBegin.IsEnabled = true;
                       this._cloud_dtEnd.IsEnabled = true;

                       this._btnSetupLogin.IsEnabled = true;

                       this._infoBoardFromCloud.State = InfoBoardState.Error;
                       this._infoBoardFromCloud.Infomation = result.ToString();
                   }));
            }

            // Logout runs after the success branch and both failure branches, but not when an
            // exception leaves the method early.
            proxy.Logout();
        }

        /// <summary>
        /// 初始化控件相关的内容
        /// </summary>
        public void Init()
        {
            // Sets each of the three info boards to neutral with empty text. Control enabling and
            // loaded data are left unchanged.
            this._infoBoardFromMachine.State = InfoBoardState.Neutral;
            this._infoBoardFromMachine.Infomation = string.Empty;

            this._infoBoardFromFile.State = InfoBoardState.Neutral;
            this._infoBoardFromFile.Infomation = string.Empty;

            this._infoBoardFromCloud.State = InfoBoardState.Neutral;
            this._infoBoardFromCloud.Infomation = string.Empty;
        }

        /// <summary>
        /// 用于在配置好参数（可以支持从仪器加载、从文件加载、从云端加载）的情况下直接开始加载数据。
        /// </summary>
        public void ForceLoad()
        {
            // Starts a load with no validation, using the current mode, DataRange and the host,
            // file or device name stored by an earlier button click or file selection. Those
            // fields must already hold values. This worker is not stored in _bgwLoading.
            var bgw = new BackgroundWorker();
            bgw.DoWork += this._bgwLoading_DoWork;
            bgw.RunWorkerCompleted += this._bgwLoading_RunWorkerCompleted;
            bgw.RunWorkerAsync();
        }

        public void UploadAlgrithmParams(OzComputeParam param)
        {
            // Runs synchronously on the caller's thread and writes straight to the info boards, so
            // it belongs on the UI thread. The target is chosen by the current tab's mode.
            switch (this._modeOfLoading)
            {
                case LoadDataMode.FromMachine:
                    this.UploadAlgrithmParamsToMachine(param);
                    break;
                case LoadDataMode.FromFile:
                    this.UploadAlgrithmParamsToFile(param);
                    break;
                case LoadDataMode.FromCloud:
                    this.UploadAlgrithmParamsToCloud(param);
                    break;
            }
        }

        private void UploadAlgrithmParamsToMachine(OzComputeParam param)
        {
            // Reads the address from the box, not from _hostURL, so an edited address is used even
            // when no load has been run with it.
            var hostURL = this._hostBox.Text; 

            OzDevProxy.Instance.URLString = hostURL;
            var bConnected = OzDevProxy.Instance.Connect();
            if (bConnected)
            {
                var success =  OzDevProxy.Instance.UploadDefaultAlgrithmParams(param);
                if (success)
                {
                    // On success, the parameters are read back from the device instead of being
                    // taken from the argument.
                    this.DefaultComputeParam = OzDevProxy.Instance.GetComputeParam();

                    this._infoBoardFromMachine.State = InfoBoardState.Positive;
                    this._infoBoardFromMachine.Infomation = "同步反演参数到设备完成";
                }
                else
                {
                    this._infoBoardFromMachine.State = InfoBoardState.Error;
                    this._infoBoardFromMachine.Infomation = "同步反演参数到设备失败";
                }
            }
            else
            {
                this._infoBoardFromMachine.State = InfoBoardState.Error;
                this._infoBoardFromMachine.Infomation = "连接设备未成功，请检查网络";
            }
            // Reached on every path that does not throw; an exception from Connect or from the
            // upload skips it.
            OzDevProxy.Instance.Disconnect();
        }

        private void UploadAlgrithmParamsToFile(OzComputeParam param)
        {
            var fileName = this._txtFileName.Text;

            var dbConn = new SqlCeConnectionStringBuilder();
            dbConn.TempFileMaxSize = 1024;
            dbConn.MaxDatabaseSize = 1024;
            dbConn.DataSource = fileName;

            try
            {
                using (var conn = new SqlCeConnection(dbConn.ConnectionString))
                {
                    using (var data = new OzRawDBFile(conn))
                    {
                        var dev = data.Oz_dev.SingleOrDefault();
                        if (dev != null)
                        {
                            // Stores the parameters as XML in the device row. This is the same
                            // column that LoadFromFile deserializes with Serializer.FromXmlString.
                            dev.ComputingParam = Serializer.ToXmlString<OzComputeParam>(param);
                            data.SubmitChanges();

                            this.DefaultComputeParam = param;

                            this._infoBoardFromFile.State = InfoBoardState.Positive;
                            this._infoBoardFromFile.Infomation = "同步反演参数到数据文件完成";
                        }
                        else
                        {
                            this._infoBoardFromFile.State = InfoBoardState.Negative;
                            this._infoBoardFromFile.Infomation = "无法找到设备信息，请重新选择文件";
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from opening, querying or saving, including more than one device
                // row, ends in this single failure message.
                this._infoBoardFromFile.State = InfoBoardState.Error;
                this._infoBoardFromFile.Infomation = "同步反演参数到数据文件失败";
            }
        }

        private void UploadAlgrithmParamsToCloud(OzComputeParam param)
        {
            // The device name comes from the text box, so it can differ from the name used in the
            // last cloud load.
            var devName = this._devNameBox.Text;

            var mx = new OzMX.MXProxy();
            mx.ServiceURL = Properties.Settings.Default.CloudServer;
            
            var result = mx.Connect();

            // The device is asked for only once logged in, and must exist under the name shown.
            // A failed login shows its result's enum name; a missing device gives the "device does
            // not exist" message.
            var devInfo  = result == LoginResult.OK ? mx.Client.AccessLidar(devName, 0) : null;
            if (devInfo != null)
            {
                // The upload call itself names no device; it runs on the same connected client
                // right after the AccessLidar lookup.
                var bRet = mx.Client.UploadDefaultAlgrithmParams(param);
                if (bRet)
                {
                    // DefaultComputeParam is refreshed from the cloud for the end time of the
                    // current DataRange.
                    this.DefaultComputeParam = mx.Client.GetComputeParam(this.DataRange.EndTime);

                    this._infoBoardFromCloud.State = InfoBoardState.Positive;
                    this._infoBoardFromCloud.Infomation = "同步反演参数到云端完成";
                }
                else
                {
                    this._infoBoardFromCloud.State = InfoBoardState.Error;
                    this._infoBoardFromCloud.Infomation = "同步反演参数到云端失败";
                }
            }
            else
            {
                this._infoBoardFromCloud.State = InfoBoardState.Error;
                this._infoBoardFromCloud.Infomation = result == LoginResult.OK ? "请求的设备不存在" : result.ToString();
            }


            // Logout runs after every outcome that does not throw.
            mx.Logout();
        }

        /// <summary>
        /// Detaches this control's handlers from the previous loader before attaching them to the
        /// new one, so only one loader drives the UI. The old loader also stops holding references
        /// to this control's handlers.
        /// </summary>
        private void OnDataLoaderChanged(DataLoader oldDataLoader, DataLoader newDataLoader)
        {
            if (oldDataLoader != null)
            {
                oldDataLoader.DownloadingDataBegin -= this.DataLoader_DownloadingDataBegin;
                oldDataLoader.DownloadingDataEnd -= this.DataLoader_DownloadingDataEnd;

                oldDataLoader.RawDataLoaded -= this.DataLoader_RawDataLoaded;
                oldDataLoader.LidarStateLoaded -= this.DataLoader_LidarStateLoaded;

                oldDataLoader.LoadingCaculatedDataBegin -= this.DataLoader_LoadingCaculatedDataBegin;
                oldDataLoader.LoadingCaculatedDataEnd -= this.DataLoader_LoadingCaculatedDataEnd;
                oldDataLoader.CaculatedDataLoaded -= this.DataLoader_CaculatedDataLoaded;
            }

            // The new loader is subscribed without a check. Each handler posts its work to the
            // Dispatcher, so the loader can raise these events from any thread.
            newDataLoader.DownloadingDataBegin += this.DataLoader_DownloadingDataBegin;
            newDataLoader.DownloadingDataEnd += this.DataLoader_DownloadingDataEnd;

            newDataLoader.RawDataLoaded += this.DataLoader_RawDataLoaded;
            newDataLoader.LidarStateLoaded += this.DataLoader_LidarStateLoaded;

            newDataLoader.LoadingCaculatedDataBegin += this.DataLoader_LoadingCaculatedDataBegin;
            newDataLoader.LoadingCaculatedDataEnd += this.DataLoader_LoadingCaculatedDataEnd;
            newDataLoader.CaculatedDataLoaded += this.DataLoader_CaculatedDataLoaded;
        }

        /// <summary>
        /// Progress counters. They are read and written only inside dispatcher callbacks, on the UI
        /// thread, and reset when a download begins.
        /// </summary>
        private int _loadedDataCount = 0;
        private int _loadedStateCount = 0;
        private void DataLoader_DownloadingDataBegin(object sender, EventArgs e)
        {
            // Resets both counters and locks the active tab's controls. The raw and state progress
            // handlers and the computed-data begin handler repeat the same lock for their mode.
            this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    this._loadedDataCount = 0;
                    this._loadedStateCount = 0;

                    switch (this._modeOfLoading)
                    {
                        case LoadDataMode.FromMachine:
                            this._tabFromFile.IsEnabled = false;
                            this._tabFromCloud.IsEnabled = false;

                            this._btnLoadFromMachine.IsEnabled = false;
                            this._hostBox.IsEnabled = false;

                            this._dev_dtBegin.IsEnabled = false;
                            this._dev_dtEnd.IsEnabled = false;

                            this._infoBoardFromMachine.State = InfoBoardState.Progressing;
                            this._infoBoardFromMachine.Infomation = string.Format("下载 ... ");
                            break;
                        case LoadDataMode.FromFile:
                            this._tabFromMachine.IsEnabled = false;
                            this._tabFromCloud.IsEnabled = false;

                            this._btnFindFile.IsEnabled = false;

                            this._file_dtBegin.IsEnabled = false;
                            this._file_dtEnd.IsEnabled = false;

                            this._btnLoadFromFile.IsEnabled = false;

                            this._infoBoardFromFile.State = InfoBoardState.Progressing;
                            this._infoBoardFromFile.Infomation = "加载数据 ... ";
                            break;
                        case LoadDataMode.FromCloud:
                            this._tabFromMachine.IsEnabled = false;
                            this._tabFromFile.IsEnabled = false;

                            this._btnLoadFromCloud.IsEnabled = false;
                            this._devNameBox.IsEnabled = false;

                            this._cloud_dtBegin.IsEnabled = false;
                            this._cloud_dtEnd.IsEnabled = false;

                            this._infoBoardFromCloud.State = InfoBoardState.Progressing;
                            this._infoBoardFromCloud.Infomation = "下载 ... ";
                            break;
                    }



                }));
        }

        /// <summary>
        /// Counts one raw record per event and shows the running count on the active tab's board.
        /// </summary>
        private void DataLoader_RawDataLoaded(object sender, RawDataLoadedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    // The count goes up once per raw record event. For example, the 25th record
                    // shows 25 on the board.
                    this._loadedDataCount++;

                    switch (this._modeOfLoading)
                    {
                        case LoadDataMode.FromMachine:
                            this._tabFromFile.IsEnabled = false;
                            this._tabFromCloud.IsEnabled = false;

                            this._btnLoadFromMachine.IsEnabled = false;
                            this._hostBox.IsEnabled = false;

                            this._dev_dtBegin.IsEnabled = false;
                            this._dev_dtEnd.IsEnabled = false;

                            this._infoBoardFromMachine.State = InfoBoardState.Progressing;
                            this._infoBoardFromMachine.Infomation = string.Format("下载数据 ... {0}", this._loadedDataCount);
                            break;
                        case LoadDataMode.FromFile:
                            this._tabFromMachine.IsEnabled = false;
                            this._tabFromCloud.IsEnabled = false;

                            this._btnFindFile.IsEnabled = false;

                            this._file_dtBegin.IsEnabled = false;
                            this._file_dtEnd.IsEnabled = false;

                            this._btnLoadFromFile.IsEnabled = false;

                            this._infoBoardFromFile.State = InfoBoardState.Progressing;
                            this._infoBoardFromFile.Infomation = string.Format("加载数据 ... {0}", this._loadedDataCount);
                            break;
                        case LoadDataMode.FromCloud:
                            this._tabFromMachine.IsEnabled = false;
                            this._tabFromFile.IsEnabled = false;

                            this._btnLoadFromCloud.IsEnabled = false;
                            this._devNameBox.IsEnabled = false;

                            this._cloud_dtBegin.IsEnabled = false;
                            this._cloud_dtEnd.IsEnabled = false;

                            this._infoBoardFromCloud.State = InfoBoardState.Progressing;
                            this._infoBoardFromCloud.Infomation = string.Format("下载数据 ... {0}", this._loadedDataCount);
                            break;
                    }



                }));
        }

        /// <summary>
        /// Same pattern as the raw handler, with its own counter for state records.
        /// </summary>
        private void DataLoader_LidarStateLoaded(object sender, LidarStateLoadedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    // Counted separately from raw records, so the board shows the state count
                    // starting from 1.
                    this._loadedStateCount++;

                    switch (this._modeOfLoading)
                    {
                        case LoadDataMode.FromMachine:
                            this._tabFromFile.IsEnabled = false;
                            this._tabFromCloud.IsEnabled = false;

                            this._btnLoadFromMachine.IsEnabled = false;
                            this._hostBox.IsEnabled = false;

                            this._dev_dtBegin.IsEnabled = false;
                            this._dev_dtEnd.IsEnabled = false;

                            this._infoBoardFromMachine.State = InfoBoardState.Progressing;
                            this._infoBoardFromMachine.Infomation = string.Format("下载设备参数 ... {0}", this._loadedStateCount);
                            break;
                        case LoadDataMode.FromFile:
                            this._tabFromMachine.IsEnabled = false;
                            this._tabFromCloud.IsEnabled = false;

                            this._btnFindFile.IsEnabled = false;

                            this._file_dtBegin.IsEnabled = false;
                            this._file_dtEnd.IsEnabled = false;

                            this._btnLoadFromFile.IsEnabled = false;

                            this._infoBoardFromFile.State = InfoBoardState.Progressing;
                            this._infoBoardFromFile.Infomation = string.Format("加载设备参数 ... {0}", this._loadedStateCount);
                            break;
                        case LoadDataMode.FromCloud:
                            this._tabFromMachine.IsEnabled = false;
                            this._tabFromFile.IsEnabled = false;

                            this._btnLoadFromCloud.IsEnabled = false;
                            this._devNameBox.IsEnabled = false;

                            this._cloud_dtBegin.IsEnabled = false;
                            this._cloud_dtEnd.IsEnabled = false;

                            this._infoBoardFromCloud.State = InfoBoardState.Progressing;
                            this._infoBoardFromCloud.Infomation = string.Format("下载设备参数 ... {0}", this._loadedStateCount);
                            break;
                    }
                }));
        }


        /// <summary>
        /// Unlocks the active tab and marks the board positive with an in-progress computing
        /// message. The final message comes from LoadingCaculatedDataEnd. RunWorkerCompleted also
        /// calls this handler directly after a failure.
        /// </summary>
        private void DataLoader_DownloadingDataEnd(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    switch (this._modeOfLoading)
                    {
                        case LoadDataMode.FromMachine:
                            this._tabFromFile.IsEnabled = true;
                            this._tabFromCloud.IsEnabled = true;

                            this._btnLoadFromMachine.IsEnabled = true;
                            this._hostBox.IsEnabled = true;

                            this._dev_dtBegin.IsEnabled = true;
                            this._dev_dtEnd.IsEnabled = true;

                            this._infoBoardFromMachine.State = InfoBoardState.Positive;
                            this._infoBoardFromMachine.Infomation = "正在反演 ... ";
                            break;
                        case LoadDataMode.FromFile:
                            this._tabFromMachine.IsEnabled = true;
                            this._tabFromCloud.IsEnabled = true;

                            this._btnFindFile.IsEnabled = true;

                            this._file_dtBegin.IsEnabled = true;
                            this._file_dtEnd.IsEnabled = true;

                            this._btnLoadFromFile.IsEnabled = true;

                            this._infoBoardFromFile.State = InfoBoardState.Positive;
                            this._infoBoardFromFile.Infomation = "正在反演 ... ";
                            break;
                        case LoadDataMode.FromCloud:
                            this._tabFromMachine.IsEnabled = true;
                            this._tabFromFile.IsEnabled = true;

                            this._btnLoadFromCloud.IsEnabled = true;
                            this._devNameBox.IsEnabled = true;

                            this._cloud_dtBegin.IsEnabled = true;
                            this._cloud_dtEnd.IsEnabled = true;

                            // In this handler, only the cloud case re-enables the login button
                            // that LoadFromCloud locked.
                            this._btnSetupLogin.IsEnabled = true;

                            this._infoBoardFromCloud.State = InfoBoardState.Positive;
                            this._infoBoardFromCloud.Infomation = "正在反演 ... ";
                            break;
                    }
                }));
        }

        /// <summary>
        /// Counts computed records between LoadingCaculatedDataBegin and LoadingCaculatedDataEnd. A
        /// count of zero at the end means no computed records for the range.
        /// </summary>
        private int _loadedCaculatedDataCount = 0;
        private void DataLoader_LoadingCaculatedDataBegin(object sender, EventArgs e)
        {

            this.Dispatcher.BeginInvoke(new System.Action(
                () =>
                {
                    // Reset on each begin event, so the count covers only the current computation.
                    this._loadedCaculatedDataCount = 0;
                    switch (this._modeOfLoading)
                    {
                        case LoadDataMode.FromMachine:
                            this._tabFromFile.IsEnabled = false;
                            this._tabFromCloud.IsEnabled = false;

                            this._btnLoadFromMachine.IsEnabled = false;
                            this._hostBox.IsEnabled = false;

                            this._dev_dtBegin.IsEnabled = false;
                            this._dev_dtEnd.IsEnabled = false;

                            this._infoBoardFromMachine.State = InfoBoardState.Progressing;
                            this._infoBoardFromMachine.Infomation = "加载反演数据 ... ";
                            break;
                        case LoadDataMode.FromFile:
                            this._tabFromMachine.IsEnabled = false;
                            this._tabFromCloud.IsEnabled = false;

                            this._btnFindFile.IsEnabled = false;

                            this._file_dtBegin.IsEnabled = false;
                            this._file_dtEnd.IsEnabled = false;

                            this._btnLoadFromFile.IsEnabled = false;

                            this._infoBoardFromFile.State = InfoBoardState.Progressing;
                            this._infoBoardFromFile.Infomation = "加载反演数据 ... ";
                            break;
                        case LoadDataMode.FromCloud:
                            this._tabFromMachine.IsEnabled = false;
                            this._tabFromFile.IsEnabled = false;

                            this._btnLoadFromCloud.IsEnabled = false;
                            this._devNameBox.IsEnabled = false;

                            this._cloud_dtBegin.IsEnabled = false;
                            this._cloud_dtEnd.IsEnabled = false;

                            this._infoBoardFromCloud.State = InfoBoardState.Progressing;
                            this._infoBoardFromCloud.Infomation = "加载反演数据 ... ";
                            break;
                    }
                }));


        }

        private void DataLoader_CaculatedDataLoaded(object sender, NotifyCaculatedDataEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(
                () =>
                {
                    // Only the board changes per computed record. Control enabling stays as the
                    // begin handler set it.
                    this._loadedCaculatedDataCount ++;

                    switch (this._modeOfLoading)
                    {
                        case LoadDataMode.FromMachine:
                            this._infoBoardFromMachine.State = InfoBoardState.Progressing;
                            this._infoBoardFromMachine.Infomation = string.Format("加载反演数据 ... {0}", this._loadedCaculatedDataCount);
                            break;
                        case LoadDataMode.FromFile:
                            this._infoBoardFromFile.State = InfoBoardState.Progressing;
                            this._infoBoardFromFile.Infomation = string.Format("加载反演数据 ... {0}", this._loadedCaculatedDataCount);
                            break;
                        case LoadDataMode.FromCloud:
                            this._infoBoardFromCloud.State = InfoBoardState.Progressing;
                            this._infoBoardFromCloud.Infomation = string.Format("加载反演数据 ... {0}", this._loadedCaculatedDataCount);
                            break;
                    }


                }));
        }

        /// <summary>
        /// Final step of a load. It writes the result message for the active tab and then unlocks
        /// that tab's controls.
        /// </summary>
        private void DataLoader_LoadingCaculatedDataEnd(object sender, EventArgs e)
        {
            
            this.Dispatcher.BeginInvoke(new System.Action(
                () =>
                {
                    switch (this._modeOfLoading)
                    {
                        case LoadDataMode.FromMachine:
                            // A count of zero gives a negative no-data message. Otherwise the
                            // board shows the count; for example, 48 computed records end as a
                            // completed message with 48.
                            if (this._loadedCaculatedDataCount == 0)
                            {
                                this._infoBoardFromMachine.State = InfoBoardState.Negative;
                                this._infoBoardFromMachine.Infomation = string.Format("所选日期没有数据", this._loadedCaculatedDataCount);
                            }
                            else
                            {
                                this._infoBoardFromMachine.State = InfoBoardState.Positive;
                                this._infoBoardFromMachine.Infomation = string.Format("加载完成 ... {0}", this._loadedCaculatedDataCount);
                            }

                            // Controls are unlocked after the message, which ends the locked
                            // period that began with the download.
                            this._tabFromFile.IsEnabled = true;
                            this._tabFromCloud.IsEnabled = true;

                            this._btnLoadFromMachine.IsEnabled = true;
                            this._hostBox.IsEnabled = true;

                            this._dev_dtBegin.IsEnabled = true;
                            this._dev_dtEnd.IsEnabled = true;

                            break;
                        case LoadDataMode.FromFile:
                            if (this._loadedCaculatedDataCount == 0)
                            {
                                this._infoBoardFromFile.State = InfoBoardState.Negative;
                                this._infoBoardFromFile.Infomation = string.Format("所选文件没有数据", this._loadedCaculatedDataCount);
                            }
                            else
                            {
                                this._infoBoardFromFile.State = InfoBoardState.Positive;
                                this._infoBoardFromFile.Infomation = string.Format("加载完成 ... {0}", this._loadedCaculatedDataCount);
                            }

                            // The file tab's own controls, including the find and load buttons,
                            // are re-enabled here, together with the two other tabs.
                            this._tabFromMachine.IsEnabled = true;
                            this._tabFromCloud.IsEnabled = true;

                            this._btnFindFile.IsEnabled = true;

                            this._file_dtBegin.IsEnabled = true;
                            this._file_dtEnd.IsEnabled = true;

                            this._btnLoadFromFile.IsEnabled = true;
                            break;
                        case LoadDataMode.FromCloud:
                            if (this._loadedCaculatedDataCount == 0)
                            {
                                this._infoBoardFromCloud.State = InfoBoardState.Negative;
                                this._infoBoardFromCloud.Infomation = string.Format("所选日期没有数据", this._loadedCaculatedDataCount);
                            }
                            else
                            {
                                this._infoBoardFromCloud.State = InfoBoardState.Positive;
                                this._infoBoardFromCloud.Infomation = string.Format("加载完成 ... {0}", this._loadedCaculatedDataCount);
                            }

                            // For the cloud, the other two tabs and the cloud inputs are
                            // re-enabled; the login button is not among them in this handler.
                            this._tabFromMachine.IsEnabled = true;
                            this._tabFromFile.IsEnabled = true;

                            this._btnLoadFromCloud.IsEnabled = true;
                            this._devNameBox.IsEnabled = true;

                            this._cloud_dtBegin.IsEnabled = true;
                            this._cloud_dtEnd.IsEnabled = true;

                            break;
                    }
                }));
        }
    }
}

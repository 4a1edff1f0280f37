/*
 * Hosts the main window: it wires one DataLoader to the load control, to whichever chart view the
 * selector picks and to the export dialog, and keeps raw and state records in two observable
 * sources that every view binds to. Loading runs through events: a download start clears and
 * suspends both sources, each loaded record is appended on the UI thread, and the download end
 * resumes them and asks the loader for computed results of the view's selected algorithms.
 * Changing the view, the algorithms or the retrieval parameters triggers a reload or a
 * recomputation over the load control's current data range.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using AVORS.OzDataLoader;
using AVORS.OzData;
using AVORS.OzDCUData;
using AVORS.OzVisual;
using LidarWare.Tools;
using Microsoft.Research.DynamicDataDisplay.DataSources;
namespace OzLidarTemporalAnalyst
{


    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the load control, the active view and the export dialog, so a parameter change
        /// made here reaches all of them.
        /// </summary>
        private DataLoader _dataLoader;
        /// <summary>
        /// Current chart view; it is replaced on every selector change and is null only until the
        /// first selection.
        /// </summary>
        private IDataView _dataView;
        /// <summary>
        /// Path of the last custom parameter file chosen in the dialog; null until one is chosen,
        /// and read only while default parameters are off.
        /// </summary>
        private string _customParamFile;

        public MainWindow()
        {
            LidarWare.Tools.GoogleTileRequest.CheckTileLocalPath();
            InitializeComponent();
            // The sources are created before the view selection below, because the new view binds
            // to them.
            RawDatas = new ObservableDataSource<OzRawData>();
            StateDatas = new ObservableDataSource<LidarStateData>();
            // The loader must exist before the selector is set, since the selection handler
            // assigns its ComputeParam.
            _dataLoader = new DataLoader();
            _dataLoadControl.DataLoader = _dataLoader;
            _dataLoadControl.RawDataLoaded += _dataLoadingControl_RawDataLoaded;
            _dataLoadControl.StateDataLoaded += _dataLoadingControl_StateDataLoaded;
            _dataLoader.DownloadingDataBegin += _dataLoader_DownloadingDataBegin;
            _dataLoader.DownloadingDataEnd += _dataLoader_DownloadingDataEnd;
            _mapStyle.SelectionChanged += MapStyle_SelectionChanged;
            // Setting the index fires viewSelector_SelectionChanged, which creates the first view;
            // the next line relies on _dataView already being set.
            viewSelector.SelectedIndex = 0;
            _dataView.DataLoader = _dataLoader;
            // Points the shared device proxy at the terminal address from user settings.
            OzDevProxy.Instance.URLString = OzLidarTemporalAnalyst.Properties.Settings.Default.TerminalAddress;
            _mapStyle.SelectedItem = LidarWare.Tools.MapStyle.BaiduMap;
            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Binds the map locator to the selected record's Location, so the marker follows whatever
        /// record the active view selects.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _gps.SetBinding(GeoLocator.LocationProperty, new Binding("SelectedData.Location") { Source = this });
            map.Zoom(5d);
        }

        /// <summary>
        /// Choices offered in the map style combo box through MapStyles.
        /// </summary>
        private LidarWare.Tools.MapStyle[] _avaliableMapStyles = new LidarWare.Tools.MapStyle[] {
            LidarWare.Tools.MapStyle.BaiduSatlite,
            LidarWare.Tools.MapStyle.BaiduTraffic,
            LidarWare.Tools.MapStyle.BaiduMap,
        };
        [Category("Map")]
        public MapStyle[] MapStyles
        {
            get { return _avaliableMapStyles; }
        }

        /// <summary>
        /// Raw records shown by every view; each view binds its RawDatas to this property.
        /// </summary>
        public static readonly DependencyProperty RawDatasProperty = DependencyProperty.Register("RawDatas", typeof(ObservableDataSource<OzRawData>), typeof(MainWindow), new FrameworkPropertyMetadata(null));

        public ObservableDataSource<OzRawData> RawDatas
        {
            get { return (ObservableDataSource<OzRawData>)GetValue(RawDatasProperty); }
            set { SetValue(RawDatasProperty, value); }
        }
        public static readonly DependencyProperty StateDatasProperty = DependencyProperty.Register("StateDatas", typeof(ObservableDataSource<LidarStateData>), typeof(MainWindow), new PropertyMetadata(null));

        public ObservableDataSource<LidarStateData> StateDatas
        {
            get { return (ObservableDataSource<LidarStateData>)GetValue(StateDatasProperty); }
            set { SetValue(StateDatasProperty, value); }
        }

        /// <summary>
        /// Follows the active view's SelectedData through a binding set in the selection handler
        /// and feeds the map locator.
        /// </summary>
        public static readonly DependencyProperty SelectedDataProperty = DependencyProperty.Register("SelectedData", typeof(OzRawData), typeof(MainWindow), new FrameworkPropertyMetadata(null));

        public OzRawData SelectedData
        {
            get { return (OzRawData)GetValue(SelectedDataProperty); }
            set { SetValue(SelectedDataProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so the first view selection uses the load control's default parameters
        /// and never reads a custom file.
        /// </summary>
        public static readonly DependencyProperty UseDefaultAlgorithmParamProperty = DependencyProperty.Register("UseDefaultAlgorithmParam", typeof(bool), typeof(MainWindow), new UIPropertyMetadata(true));

        public bool UseDefaultAlgorithmParam
        {
            get { return (bool)GetValue(UseDefaultAlgorithmParamProperty); }
            set { SetValue(UseDefaultAlgorithmParamProperty, value); }
        }

        /// <summary>
        /// Tears down the previous view before building the next one: it detaches the content,
        /// clears the view's bindings, unhooks the loader so the old view stops drawing, and
        /// reinitializes the load control.
        /// </summary>
        private void viewSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_dataView != null)
            {
                dataViewContainner.Content = null;
                BindingOperations.ClearAllBindings(_dataView);
                _dataView.DataLoader = null;
                _dataView = null;
                _dataLoadControl.Init();
            }
            // Indexes 0, 1 and 2 match the three items in the selector.
            switch (viewSelector.SelectedIndex)
            {
                case 0:
                    _dataView = new LayerDataView();
                    break;
                case 1:
                    _dataView = new DoublePlotterDataView();
                    break;
                case 2:
                    _dataView = new RunningParamDataView();
                    break;
            }
            // Toolbar controls are bound two-way, so the checkboxes, combos and view stay in step
            // whichever side changes; the two data sources flow one way from the window.
            _dataView.Dignostic = OzLidarTemporalAnalyst.Properties.Settings.Default.Dignostic;
            _dataView.SetBinding(IDataView.RawDatasProperty,
                              new Binding("RawDatas")
                              {
                                  Source = this
                              });
            _dataView.SetBinding(IDataView.StateDatasProperty,
                              new Binding("StateDatas")
                              {
                                  Source = this
                              });
            _dataView.SetBinding(IDataView.EnableRangeLimitProperty,
                              new Binding("IsChecked")
                              {
                                  Source = _cbxEnalbeRangeLimitation,
                                  Mode = BindingMode.TwoWay
                              });
            _dataView.SetBinding(IDataView.SelectedAverageTypeProperty,
                              new Binding("SelectedItem")
                              {
                                  Source = _cbxTimeAverage,
                                  Mode = BindingMode.TwoWay
                              });
            _dataView.SetBinding(IDataView.UseRangeAverageProperty,
                              new Binding("IsChecked")
                              {
                                  Source = _cbxUseRangeAverage,
                                  Mode = BindingMode.TwoWay
                              });
            _dataView.SetBinding(IDataView.IsCorrectOzProperty,
                              new Binding("IsChecked")
                              {
                                  Source = _cbxIsCorrectOz,
                                  Mode = BindingMode.TwoWay
                              });
            _dataView.SetBinding(IDataView.OzUnitProperty,
                              new Binding("SelectedValue")
                              {
                                  Source = _cbxOzUnit,
                                  Mode = BindingMode.TwoWay
                              });
            // The range limit and interval boxes are not bound; they are filled from the view here
            // and written back only on LostFocus.
            _txtLimitation.Text = _dataView.RangeLimitation.ToString();
            _txtRangeAverageInterval.Text = _dataView.RangeAverageInterval.ToString();
            _dataView.SelectedAlgrithmsChanged += _dataView_SelectedAlgrithmsChanged;
            _dataLoadControl.UseDefaultComputeParam = UseDefaultAlgorithmParam;
            // Binding the window's SelectedData to the view lets the map locator follow the view's
            // selection.
            this.SetBinding(SelectedDataProperty, new Binding("SelectedData") { Source = _dataView });
            // Parameters come either from the load control's defaults or from the saved custom
            // file, chosen by UseDefaultAlgorithmParam; a file that can no longer be read falls back
            // to the defaults, as in btnChange_Click.
            if (UseDefaultAlgorithmParam)
            {
                _dataLoader.ComputeParam = _dataLoadControl.DefaultComputeParam;
            }
            else
            {
                try
                {
                    var param = LidarWare.Tools.Serializer.FromXMLFile<OzComputeParam>(_customParamFile);
                    _dataLoader.ComputeParam = param;
                }
                catch
                {
                    MessageBox.Show(string.Format("加载反演参数文件失败，使用设备默认的反演参数，请检查文件\n{0}", _customParamFile));
                    UseDefaultAlgorithmParam = true;
                    _dataLoadControl.UseDefaultComputeParam = true;
                    _dataLoader.ComputeParam = _dataLoadControl.DefaultComputeParam;
                }
            }
            _dataView.DataLoader = _dataLoader;
            dataViewContainner.Content = _dataView;
            // If a time range was loaded before the switch, it is reloaded so the new view is
            // filled.
            if (_dataLoadControl.DataRange != null)
                _dataLoadControl.ForceLoad();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
        }

        private void MapStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a tile layer of the expected type with the ID mapLayer is restyled; otherwise
            // the selection is ignored.
            var layer = map.Layers["mapLayer"] as GoogleMapTileLayer;
            if (layer != null)
                layer.MapStyle = (MapStyle)_mapStyle.SelectedValue;
        }

        /// <summary>
        /// Loader and load-control events may arrive off the UI thread, so each handler posts its
        /// work with BeginInvoke; posted items run in the order they were posted, so this clear
        /// precedes the records appended afterwards.
        /// </summary>
        private void _dataLoader_DownloadingDataBegin(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Suspending updates keeps the charts from redrawing on every appended record
                // until the download ends.
                RawDatas.SuspendUpdate();
                RawDatas.Collection.Clear();
                StateDatas.SuspendUpdate();
                StateDatas.Collection.Clear();
            }));
        }

        private void _dataLoader_DownloadingDataEnd(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                RawDatas.ResumeUpdate();
                StateDatas.ResumeUpdate();
                // Computed results are requested only after all raw and state records are in,
                // using the active view's algorithms over the load control's current range.
                _dataLoader.LoadCaculatedDataAsync(_dataView.SelectedAlgrithms, _dataLoadControl.DataRange);
            }));
        }

        /// <summary>
        /// Appends one record per event; the source stays suspended during a download, so the
        /// charts refresh once at the end.
        /// </summary>
        private void _dataLoadingControl_RawDataLoaded(object sender, DataQueryRespondEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                RawDatas.Collection.Add(e.Data);
            }));
        }

        private void _dataLoadingControl_StateDataLoaded(object sender, StateQueryRespondEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                StateDatas.Collection.Add(e.State);
            }));
        }

        /// <summary>
        /// Recomputes only once a range has been loaded; before that there is nothing to compute
        /// over.
        /// </summary>
        void _dataView_SelectedAlgrithmsChanged(object sender, SelectedAlgrithmsChangedEventArgs e)
        {
            if (_dataLoadControl.DataRange != null)
            {
                _dataLoader.LoadCaculatedDataAsync(e.SelectedValue, _dataLoadControl.DataRange);
            }
        }

        /// <summary>
        /// Converts the selected record's longitude and latitude to a Mercator point and centers
        /// the map there at resolution 4.
        /// </summary>
        private void btnGoto_Click(object sender, RoutedEventArgs e)
        {
            if (_dataView != null && _dataView.SelectedData != null)
                map.ZoomToResolution(4d, GeoHelper.lonLat2MercatorMapPoint(_dataView.SelectedData.Location));
        }

        private void _txtRangeAverageInterval_LostFocus(object sender, RoutedEventArgs e)
        {
            float interval;
            // Text that does not parse as a float in the current culture is ignored and the view
            // keeps its previous interval; for example, 7.5 sets 7.5 and abc changes nothing.
            if (float.TryParse(_txtRangeAverageInterval.Text, out interval))
            {
                _dataView.RangeAverageInterval = interval;
            }
        }

        private void _txtLimitation_LostFocus(object sender, RoutedEventArgs e)
        {
            float limitation;
            if (float.TryParse(_txtLimitation.Text, out limitation))
            {
                _dataView.RangeLimitation = limitation;
            }
        }

        private void btnChange_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until raw data has been loaded.
            if (RawDatas == null || RawDatas.Collection.Count == 0)
                return;
            SetComputeParamDlg dlg = new SetComputeParamDlg();
            dlg.EnableSyncParams = OzLidarTemporalAnalyst.Properties.Settings.Default.EnableSyncParams;
            dlg.UseDefaultParam = UseDefaultAlgorithmParam;
            // The dialog gets a deep copy, so edits made in it cannot alter the load control's
            // default parameters.
            if (_dataLoadControl.DefaultComputeParam != null)
                dlg.DefaultComputeParam = _dataLoadControl.DefaultComputeParam.DeepClone();
            dlg.CPFFileName = _customParamFile;
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                UseDefaultAlgorithmParam = dlg.UseDefaultParam;
                if (UseDefaultAlgorithmParam)
                {
                    _dataLoader.ComputeParam = _dataLoadControl.DefaultComputeParam;
                }
                else
                {
                    _customParamFile = dlg.CPFFileName;
                    // The catch covers both reading the file and uploading, so a failed upload
                    // also falls back to the defaults.
                    try
                    {
                        var param = LidarWare.Tools.Serializer.FromXMLFile<OzComputeParam>(_customParamFile);
                        _dataLoader.ComputeParam = param;
                        if (dlg.SyncParams)
                        {
                            // Uploads to the device only when the dialog's sync option is on; the
                            // dialog's EnableSyncParams comes from user settings.
                            _dataLoadControl.UploadAlgrithmParams(param);
                        }
                    }
                    catch
                    {
                        // Shows the path of the failing file, then reverts to the device's default
                        // parameters.
                        MessageBox.Show(string.Format("加载反演参数文件失败，使用设备默认的反演参数，请检查文件\n{0}", _customParamFile));
                        UseDefaultAlgorithmParam = true;
                        _dataLoader.ComputeParam = _dataLoadControl.DefaultComputeParam;
                    }
                }
                // Later loads follow the same choice, as after a view change.
                _dataLoadControl.UseDefaultComputeParam = UseDefaultAlgorithmParam;
                // Recomputes with the new parameters over the current range.
                _dataLoader.LoadCaculatedDataAsync(_dataView.SelectedAlgrithms, _dataLoadControl.DataRange);
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (RawDatas != null && RawDatas.Collection.Count != 0)
            {
                // The dialog receives the live raw collection and the shared loader, so it exports
                // exactly what the charts show.
                ExportDialog dlg = new ExportDialog();
                dlg.SelectedAlgorithms = _dataView.SelectedAlgrithms;
                dlg.Datas = RawDatas.Collection;
                dlg.DataLoader = _dataLoader;
                dlg.ShowDialog();
            }
        }
    }


}

/*
 * The program's start: the application opens MainWindow. The theme styles of LoadDataControl and
 * ProductTileControl live in this assembly's Themes/Generic.xaml.
 */
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace OzLidarTemporalAnalyst
{
    /// <summary>
    /// 应用程序，启动时打开主窗口。
    /// </summary>
    public partial class App : Application
    {
    }
}

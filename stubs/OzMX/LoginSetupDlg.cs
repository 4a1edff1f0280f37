// Stand-in for the cloud service's log-in dialog (OzMX), written from its caller LoadDataControl: asks for
// a user name and password, logs the given MXProxy in and stores the identity on success.
using System.Windows;
using System.Windows.Controls;
using AVORS.MatrixAuth.Data;

namespace OzMX
{
    /// <summary>
    /// 云端登录设置对话框。登录成功时 InitReason 为 OK，对话框以 true 关闭；失败时显示原因并保持打开。
    /// </summary>
    public class LoginSetupDlg : Window
    {
        private readonly TextBlock _address = new TextBlock();
        private readonly TextBlock _state = new TextBlock() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        private readonly TextBox _userName = new TextBox();
        private readonly PasswordBox _password = new PasswordBox();

        public LoginSetupDlg()
        {
            this.Title = "云端登录设置";
            this.Width = 320;
            this.SizeToContent = SizeToContent.Height;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var login = new Button() { Content = "登录", IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
            login.Click += this.Login_Click;

            var panel = new StackPanel() { Margin = new Thickness(12) };
            panel.Children.Add(this._address);
            panel.Children.Add(this._state);
            panel.Children.Add(new TextBlock() { Text = "用户名" });
            panel.Children.Add(this._userName);
            panel.Children.Add(new TextBlock() { Text = "密码" });
            panel.Children.Add(this._password);
            panel.Children.Add(login);
            this.Content = panel;

            this.Loaded += this.LoginSetupDlg_Loaded;
        }

        /// <summary>
        /// 要登录的服务代理。
        /// </summary>
        public MXProxy MXClient { get; set; }

        /// <summary>
        /// 打开的原因（OK 表示已保存身份信息），登录成功后为 OK。
        /// </summary>
        public LoginResult InitReason { get; set; } = LoginResult.NoLoginInfo;

        private void LoginSetupDlg_Loaded(object sender, RoutedEventArgs e)
        {
            this._address.Text = "服务地址：" + this.MXClient.ServiceURL;
            this._userName.Text = this.MXClient.UserName;
            if (this.InitReason == LoginResult.OK)
                this._state.Text = "已保存身份信息，可重新登录以更换。";
            else if (this.InitReason == LoginResult.NoLoginInfo)
                this._state.Text = "尚未保存身份信息，请登录。";
            else
                this._state.Text = "登录失败：" + this.InitReason;
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            var result = this.MXClient.Login(this._userName.Text, this._password.Password);
            if (result == LoginResult.OK)
            {
                this.InitReason = LoginResult.OK;
                this.DialogResult = true;
            }
            else
            {
                this._state.Text = "登录失败：" + result;
            }
        }
    }
}

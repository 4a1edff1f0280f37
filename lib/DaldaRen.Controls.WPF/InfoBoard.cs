/*
 * Defines InfoBoardState and InfoBoard, a Border holding a wrapping TextBlock. The Infomation
 * property's callback copies its text into the TextBlock, and the State property's callback has
 * UpdateLook pick the text and background colours.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DaldaRen.Controls.WPF
{
    /// <summary>
    /// 信息板的状态，决定其颜色。
    /// </summary>
    public enum InfoBoardState
    {
        Neutral,
        Positive,
        Negative,
        Progressing,
        Error
    }

    /// <summary>
    /// 显示一条提示信息的面板，文字与底色随状态变化。
    /// </summary>
    public class InfoBoard : Border
    {
        private readonly TextBlock _text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

        public InfoBoard()
        {
            this.Child = this._text;
            // The State callback fires only on a change, so the constructor applies the Neutral
            // look itself.
            this.UpdateLook();
        }

        public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(InfoBoardState), typeof(InfoBoard), new PropertyMetadata(InfoBoardState.Neutral, (d, e) => ((InfoBoard)d).UpdateLook()));

        public InfoBoardState State
        {
            get { return (InfoBoardState)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        /// <summary>
        /// This callback is the only path to the TextBlock's text, so any new value, null included,
        /// is copied straight across.
        /// </summary>
        public static readonly DependencyProperty InfomationProperty = DependencyProperty.Register("Infomation", typeof(string), typeof(InfoBoard), new PropertyMetadata(null, (d, e) => ((InfoBoard)d)._text.Text = (string)e.NewValue));

        /// <summary>
        /// 显示的信息。
        /// </summary>
        public string Infomation
        {
            get { return (string)GetValue(InfomationProperty); }
            set { SetValue(InfomationProperty, value); }
        }

        private void UpdateLook()
        {
            Color fore, back;
            // Neutral and any value outside the enum fall to the default: dim grey text with no
            // visible background.
            switch (this.State)
            {
                case InfoBoardState.Positive:
                    fore = Colors.DarkGreen;
                    back = Colors.Honeydew;
                    break;
                case InfoBoardState.Negative:
                    fore = Colors.DarkOrange;
                    back = Colors.Cornsilk;
                    break;
                case InfoBoardState.Progressing:
                    fore = Colors.SteelBlue;
                    back = Colors.AliceBlue;
                    break;
                case InfoBoardState.Error:
                    fore = Colors.Firebrick;
                    back = Colors.MistyRose;
                    break;
                default:
                    fore = Colors.DimGray;
                    back = Colors.Transparent;
                    break;
            }
            // Text colour goes to the TextBlock, while the background goes on the Border so it
            // also fills the 4 px margin around the text.
            this._text.Foreground = new SolidColorBrush(fore);
            this.Background = new SolidColorBrush(back);
        }
    }
}

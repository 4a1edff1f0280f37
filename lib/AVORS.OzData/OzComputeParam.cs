namespace AVORS.OzData
{
    /// <summary>
    /// 臭氧差分吸收反演的参数，可序列化为XML（数据文件的 ComputingParam 列与自定义参数文件）。
    /// </summary>
    public class OzComputeParam
    {
        /// <summary>
        /// 266nm 的臭氧吸收截面（cm²）。
        /// </summary>
        public double Sigma266 { get; set; } = 9.5e-18;

        /// <summary>
        /// 289nm 的臭氧吸收截面（cm²）。
        /// </summary>
        public double Sigma289 { get; set; } = 1.5e-18;

        /// <summary>
        /// 316nm 的臭氧吸收截面（cm²）。
        /// </summary>
        public double Sigma316 { get; set; } = 1.7e-19;

        /// <summary>
        /// 末尾用于求各通道背景的距离门数。
        /// </summary>
        public int BackgroundBins { get; set; } = 50;

        /// <summary>
        /// 最小二乘求斜率的拟合窗口（距离门数）。
        /// </summary>
        public int FitWindow { get; set; } = 7;

        /// <summary>
        /// 反演的最低高度（米）。
        /// </summary>
        public float MinHeight { get; set; } = 150f;

        /// <summary>
        /// 反演的最高高度（米）。
        /// </summary>
        public float MaxHeight { get; set; } = 3000f;

        /// <summary>
        /// 返回一份独立的副本。
        /// </summary>
        public OzComputeParam DeepClone()
        {
            return (OzComputeParam)this.MemberwiseClone();
        }
    }
}

namespace HamsterInput.Models
{
    public class AppConfig
    {
        /// <summary>本机在云端的机器码（8 位）。</summary>
        public string MachineCode { get; set; } = "";
    }
}

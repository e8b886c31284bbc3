namespace Agent.Common.Models
{
    /// <summary>
    /// Общие поля конфигурации задач
    /// </summary>
    public class CommonTaskConfiguration
    {
        /// <summary>
        /// Таймаут задачи
        /// </summary>
        public long Timeout { get; set; }
    }
}

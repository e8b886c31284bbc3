/*
 * Stands in for the scheduler connection in local runs. Open loads the work configuration, starts
 * the local one, then runs each queued task event in order, awaiting each before the next. Results
 * and logs go only to the logger, nothing is sent out, and Close only logs.
 */
using Microsoft.Extensions.Logging;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;
using Newtonsoft.Json;

namespace Agent.Common.Services.Implementation.ConnectionManagers.Fake
{
    /// <summary>
    /// Рабочий менеджер подключения для локального запуска. Выполняет задачи локально
    /// </summary>
    public class FakeConnectionManager : ConnectionManager
    {
        private readonly IWorkConfigRepository _workConfigRepository;
        private readonly ILogger<FakeConnectionManager> _logger;
        private readonly ITaskExecutor _taskExecutor;
        /// <summary>
        /// Static, so every instance shares the same queue of task events.
        /// </summary>
        private static readonly List<AgentTaskEvent> _tasks = new List<AgentTaskEvent>();

        public FakeConnectionManager(IWorkConfigRepository workConfigRepository, ILogger<FakeConnectionManager> logger, ITaskExecutor taskExecutor)
            : base(workConfigRepository, logger)
        {
            _workConfigRepository = workConfigRepository;
            _logger = logger;
            _taskExecutor = taskExecutor;
        }

        public override Task Close()
        {
            _logger.LogInformation("Connection stopped.");
            return Task.CompletedTask;
        }

        public override Task SendLogs(IEnumerable<AgentTaskExecutionLog> taskLogs)
        {
            _logger.LogInformation("Logs sent.");
            return Task.CompletedTask;
        }

        public override async Task Open(CancellationToken cancellationToken = default)
        {
            await _workConfigRepository.Load(cancellationToken);

            _workConfigRepository.SetToStart(_workConfigRepository.GetLocal());
            _workConfigRepository.StartAll();

            foreach (var task in _tasks)
                await DoTask(task);
        }

        /// <summary>
        /// Unlike the hub version, exceptions from Execute are not caught, so they stop Open and
        /// the later tasks are not run.
        /// </summary>
        private async Task DoTask(AgentTaskEvent taskEvent)
        {
            // Logs the whole event as JSON, not just its id and name.
            _logger.LogInformation("Task received {TaskEvent}.", JsonConvert.SerializeObject(taskEvent));

            var result = await _taskExecutor.Execute(taskEvent);

            _logger.LogInformation("Agent task {TaskEventId} was completed with result: {ResultStatus}. Details: {ResultMessage}", taskEvent.Id, result.Status, result.Message);
        }
    }
}

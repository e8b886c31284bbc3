// Stand-in for the maker's stream data collector server: the gRPC service agents flush buffered data to.
using Grpc.Core;
using Ixtalor.Cl.Models.StreamDataCollector.Grpc;

namespace Scheduler;

/// <summary>
/// Takes chunks of stream data and answers each in turn.
/// </summary>
public class StreamDataCollector : StreamDataCollectorService.StreamDataCollectorServiceBase
{
    private readonly SchedulerState _state;
    private readonly ILogger<StreamDataCollector> _logger;

    /// <summary>
    /// Creates the service.
    /// </summary>
    /// <param name="state">Where chunks are kept.</param>
    /// <param name="logger">Logger.</param>
    public StreamDataCollector(SchedulerState state, ILogger<StreamDataCollector> logger)
    {
        _state = state;
        _logger = logger;
    }

    /// <summary>
    /// Keeps each chunk that has a stream key and answers <c>Ok</c>; refuses the others with <c>Error</c>.
    /// </summary>
    /// <param name="requestStream">Chunks from the agent.</param>
    /// <param name="responseStream">One answer a chunk.</param>
    /// <param name="context">Call context.</param>
    /// <returns>A task ending with the call.</returns>
    public override async Task Aggregate(
        IAsyncStreamReader<StreamLogDataRequest> requestStream,
        IServerStreamWriter<StreamLogDataResponse> responseStream,
        ServerCallContext context)
    {
        await foreach (var request in requestStream.ReadAllAsync(context.CancellationToken))
        {
            if (string.IsNullOrEmpty(request.StreamKey))
            {
                _logger.LogWarning("Chunk of {Length} bytes refused: no stream key.", request.Data.Length);
                await responseStream.WriteAsync(new StreamLogDataResponse
                {
                    Status = StreamDataCollectorStatuses.Error,
                    Message = "Stream key is not provided.",
                });
                continue;
            }

            _state.StreamData.Enqueue(new StreamDataRecord(request.StreamKey, request.MediaType, request.Data.ToStringUtf8()));
            _logger.LogInformation("Chunk of {Length} bytes kept for stream {StreamKey}.", request.Data.Length, request.StreamKey);
            await responseStream.WriteAsync(new StreamLogDataResponse { Status = StreamDataCollectorStatuses.Ok });
        }
    }
}

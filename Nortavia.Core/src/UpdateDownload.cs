/*
 * The stages and progress reports of an update download (ClientUpdate.Download).
 */
namespace Nortavia.Core;

public enum UpdateDownloadStage { Connecting, Downloading, Verifying, Ready }

public sealed record UpdateDownloadProgress(UpdateDownloadStage Stage, long Received, long Total, double BytesPerSecond);

/// <summary>
/// Progress report: stage (upload only), total bytes, percent done.
/// </summary>
public enum ProgressStage
{
    Upload
}

public sealed class ProgressEventArgs : EventArgs
{
    public ProgressStage Stage { get; set; }

    public long TotalBytes { get; set; }

    public double Percent { get; set; }
}

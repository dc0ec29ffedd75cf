public enum ProgressStage
{
    qm
}

public sealed class ProgressEventArgs : EventArgs
{
    public ProgressStage ny { get; set; }

    public long nz { get; set; }

    public double nx { get; set; }
}

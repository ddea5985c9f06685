namespace EclipseLauncher;

public record InstallProgress(string Label, double Fraction);

public record RepairResult(int FilesChecked, int FilesRepaired, long BytesDownloaded)
{
    /// <summary>
    /// True when the repair pass found nothing to repair.
    /// </summary>
    public bool FoundNothing => FilesRepaired == 0;
}

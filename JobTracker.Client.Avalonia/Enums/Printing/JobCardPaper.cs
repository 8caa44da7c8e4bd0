namespace JobTracker.Client.Avalonia.Enums.Printing;

public enum JobCardPaper
{
    A4,
    Letter
}

namespace DalroLia.Core.Entities;

/// <summary>
/// Once is 0, the Recurrence of a new ScheduledMessage.
/// </summary>
public enum ScheduleRecurrence
{
    Once,
    Daily,
    Weekdays,
    Weekly,
    Monthly,
}

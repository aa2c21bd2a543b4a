namespace DalroLia.Core.Entities;

public enum ScheduleRecurrence
{
    None,
    Once,
    Daily,
    Weekdays,
    Weekly,
    Monthly,
}

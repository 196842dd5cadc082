#nullable disable
using Melvolin.Core.Domain.Entities.JobManagement;
using Melvolin.Core.Domain.Entities.StateManagement;

namespace Melvolin.Core.Domain.Models.Core;

public class JobCommonModel : JobCommon
{
    /// <summary>
    /// Takes the name, timing and data of the job's activity.
    /// </summary>
    public void SetActivityProperties(ActivityCommonDto activity)
    {
        Name = activity.Name;
        Title = activity.Title;
        Duration = activity.TimeDuration;
        Delay = activity.Delay;
        Autorun = activity.AutoRun.GetValueOrDefault();
        ExtendedData = activity.ExtendedData;
    }
}

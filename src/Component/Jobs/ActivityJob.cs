/*
 * Declares an empty class in the jobs namespace, with no members.
 */
#nullable disable
namespace Melvolin.Core.Component.Jobs;

public class ActivityJob
{
}

/*
 * Callbacks for reporting progress steps and how a run ends: cancelled, failed or successful.
 */
namespace Green.DbTools
{
    public interface AbstractProgress
    {
        void AddProgress(string title);
        void EndCancel();
        void EndError();
        void EndSuccesfully();
        void PrepareCancel();
    }
}

/*
 * Lets one thread block in Wait until another hands over a value through ResultReceived; each
 * signal releases one waiter.
 */
using System.Threading;

namespace CaldaTra;

public class ResultWaiter<ResultType>
{
    private System.Threading.AutoResetEvent resultReceived = new AutoResetEvent(false);
    private ResultType result;

    public ResultType Wait()
    {
        resultReceived.WaitOne();
        return result;
    }

    public void ResultReceived(ResultType receivedResult)
    {
        result = receivedResult;
        resultReceived.Set();
    }
}

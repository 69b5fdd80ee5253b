/*
 * Holds incoming and outgoing byte counters as plain settable long properties, with no validation.
 */
namespace Cyvanix.Client.Win.Vpn
{
  public class LoadStatsData
  {
    private long _bytesIn;
    private long _bytesOut;

    public long BytesIn
    {
      get { return _bytesIn; }
      set { _bytesIn = value; }
    }

    public long BytesOut
    {
      get { return _bytesOut; }
      set { _bytesOut = value; }
    }
  }
}

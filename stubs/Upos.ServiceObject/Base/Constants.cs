// Stand-in for the Upos.ServiceObject framework that the service object is built on.
namespace Upos.ServiceObject.Base
{
    public enum ResultCodeConstants
    {
        Success = 0,
        NotClaimed = 103,
        Disabled = 105,
        Illegal = 106,
        NoHardware = 107,
        Failure = 111
    }

    public enum OpenResultConstants
    {
        Success = 0
    }

    public enum ServiceStateConstants
    {
        Closed = 1,
        Idle = 2,
        Error = 4
    }
}

using System.Linq;

namespace Pelvetro.WebConnector.Infrastructure
{
    // response result class that is returned from an http post call to the web host for a WC response
    public class ResponseResult
    {
        public ResponseResult()
        {
            this.RepeatComms = false;
            this.HostState = string.Empty;
            this.StatusCode = 0;
        }

        public bool RepeatComms { get; set; }
        public string HostState { get; set; }
        public int StatusCode { get; set; }
    }
}

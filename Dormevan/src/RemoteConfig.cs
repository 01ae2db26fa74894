namespace Dormevan
{
    public class RemoteConfig
    {
        public string Host;
        public int Port;

        public string TcpUrl(string publishedClassName)
        {
            return string.Format("tcp://{0}:{1}/{2}", Host, Port, publishedClassName);
        }
    }
}

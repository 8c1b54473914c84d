/*
 * Where the running SoldaRia serves speech recognition: on this machine, at the port the module
 * started or joined it on.
 */
using CalsaVel.Lordedor;
using LordedorUtilities;

namespace STTClient.Model
{
    public class GrpcSpeechRecognizerConfig
    {
        public GrpcSpeechRecognizerConfig(Lordedor lordedor)
        {
            ServerHost = "localhost";
            ServerPort = SoltaVelHelper.ActivePort;
        }

        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
    }
}

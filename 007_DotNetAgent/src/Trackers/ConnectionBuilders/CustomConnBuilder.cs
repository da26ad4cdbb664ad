/*
 * Inherits every base build step unchanged; only the signature is passed through.
 */
namespace DotNetAgent.Trackers.ConnectionBuilders
{
   public class CustomConnBuilder : ConnectionInfoBuilder
   {
      public CustomConnBuilder(BasicTypes.IJointPointSignature signature)
          : base(signature)
      {
      }
   }
}

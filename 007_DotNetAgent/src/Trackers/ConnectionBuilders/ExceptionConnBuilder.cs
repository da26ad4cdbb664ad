/*
 * Adds nothing to the base builder; every build step keeps its default behavior.
 */
namespace DotNetAgent.Trackers.ConnectionBuilders
{
   public class ExceptionConnBuilder : ConnectionInfoBuilder
   {
      public ExceptionConnBuilder(BasicTypes.IJointPointSignature signature)
          : base(signature)
      {
      }
   }
}

/*
 * Uses the base builder unchanged: component name from the signature, no server details.
 */
namespace DotNetAgent.Trackers.ConnectionBuilders
{
   public class EntityFrameworkConnBuilder : ConnectionInfoBuilder
   {
      public EntityFrameworkConnBuilder(BasicTypes.IJointPointSignature signature)
          : base(signature)
      {
      }
   }
}

/*
 * Lists the RTSP request methods; replies are routed by the MethodType of their request.
 */
namespace GarriTor.RTSP
{
   #region Enums
   public enum MethodTypes
   {
      PLAY,
      RECORD,
      PAUSE,
      OPTIONS,
      DESCRIBE,
      SETUP,
      TEARDOWN,
      ANNOUNCE
   }
   #endregion
}

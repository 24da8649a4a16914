namespace Sydavan.Client {

   /// <summary>
   /// How a local copy of a remotely stored object is kept current.
   /// </summary>
   public interface ICoherencyPolicy {}
}

/*
 * Abstract base for layer elements; it adds a string Id to LorriRaMetaElement.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace LorriRa
{
    public abstract class LorriRaMetaLayer : LorriRaMetaElement
    {
        public string Id;
        public LorriRaMetaLayer(byte type) : base(type)
        {
            
        }
    }
}

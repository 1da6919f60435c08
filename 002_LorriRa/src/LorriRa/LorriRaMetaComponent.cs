/*
 * Abstract base for component elements; it only passes the type byte on to LorriRaMetaElement.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace LorriRa
{
    public abstract class LorriRaMetaComponent : LorriRaMetaElement
    {
        public LorriRaMetaComponent(byte type) : base(type)
        {
            
        }
    }
}

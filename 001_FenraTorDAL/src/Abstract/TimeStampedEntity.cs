/*
 * Stamps Created and Modified with the local clock when an entity is constructed; both stay
 * settable afterwards.
 */
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Abstract
{
    public abstract class TimeStampedEntity
    {
        protected TimeStampedEntity()
        {
            Created = DateTime.Now;
            Modified = DateTime.Now;
        }

        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}

/*
 * Prism pub/sub events: one carries a saved Record, the other an int payload.
 */
using Prism.Events;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.DatabaseModule.Support
{
    public class RecordSavedEvent : PubSubEvent<Record> { }
    public class RecordDeletedEvent : PubSubEvent<int> { }
}

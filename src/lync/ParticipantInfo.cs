/*
 * Wraps a Lync conversation Participant with a generated id, a display name, a contact URI and
 * SupportsFEC and AllowFEC flags. The name and URI are read once, at construction. Dispose only
 * marks the object invalid and logs, and the finalizer calls it when the object was never
 * disposed.
 */
using System;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using ucplugin.logging;
using ucplugin.util;

namespace ucplugin.lync {
    public class ParticipantInfo : IDisposable {
        public string Id { get; set; }

        private bool Disposed { get; set; }

        public Participant Participant { get; set; }

        public bool IsValid { get; set; }

        public string Name { get; set; }

        public string ContactUri { get; set; }

        public bool SupportsFEC { get; set; }

        public bool AllowFEC { get; set; }

        public bool IsSelectedUser { get; set; }

        public ParticipantInfo(Participant participant) {
            // Example: the Id is "Participant_" followed by 32 uppercase hex digits, because
            // GuidUtil strips the dashes from the GUID.
            Id = "Participant_" + GuidUtil.GenerateGuid(true);
            IsValid = true;
            Participant = participant;
            Name = (string)Participant.Contact.GetContactInformation(ContactInformationType.DisplayName);
            Log.Write(string.Format("[ParticipantInfo] - created {0}", Name), Log.LOGTYPE.Info);
            ContactUri = Participant.Contact.Uri;
            Disposed = false;
            // AllowFEC starts true, while SupportsFEC stays false until something sets it.
            AllowFEC = true;
        }

        ~ParticipantInfo() {
            if (!Disposed)
                Dispose();
        }

        public void Dispose() {
            IsValid = false;

            Log.Write(string.Format("[ParticipantInfo:Deinitialize] removed {0}", Name), Log.LOGTYPE.Info);

            Disposed = true;
        }

        /// <summary>
        /// Does the same display-name lookup as the constructor, without building a
        /// ParticipantInfo.
        /// </summary>
        public static string GetContactInformation(Participant participant) {
            return (string)participant.Contact.GetContactInformation(ContactInformationType.DisplayName);
        }
    }
}

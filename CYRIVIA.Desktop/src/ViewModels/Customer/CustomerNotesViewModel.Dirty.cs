/*
 * Tracks unsaved edits by comparing the current working copy with a snapshot. The Capture methods
 * are called by New and Edit and store selected fields in a dictionary. HasUnsaved answers yes or
 * no, and Get...ChangeDetails lists each changed field with a label, its old value and its new
 * value. An empty snapshot, which exists before any form has opened, counts as no changes.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Shared.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public partial class CustomerNotesViewModel
    {
        #region Dirty Check Methods
        /// <summary>
        /// Only these seven fields are tracked. Other properties, such as CustomerId or IsReminded,
        /// never count as unsaved changes.
        /// </summary>
        private void CaptureNoteSnapshot()
        {
            _noteSnapshot = new Dictionary<string, object?>
            {
                ["NoteType"] = EditingNote.NoteType,
                ["Priority"] = EditingNote.Priority,
                ["Subject"] = EditingNote.Subject,
                ["Content"] = EditingNote.Content,
                ["ReminderDate"] = EditingNote.ReminderDate,
                ["IsPrivate"] = EditingNote.IsPrivate,
                ["IsActive"] = EditingNote.IsActive
            };
        }

        /// <summary>
        /// Subject and Content are compared as strings with null treated as empty, so a null
        /// Subject that becomes "" is not a change. The other fields use object.Equals on boxed
        /// values, which matches enums and nullable dates by value.
        /// </summary>
        public bool HasUnsavedNoteChanges()
        {
            if (_noteSnapshot.Count == 0) return false;
            return !Equals(_noteSnapshot.GetValueOrDefault("NoteType"), EditingNote.NoteType)
                || !Equals(_noteSnapshot.GetValueOrDefault("Priority"), EditingNote.Priority)
                || (_noteSnapshot.GetValueOrDefault("Subject")?.ToString() ?? "") != (EditingNote.Subject ?? "")
                || (_noteSnapshot.GetValueOrDefault("Content")?.ToString() ?? "") != (EditingNote.Content ?? "")
                || !Equals(_noteSnapshot.GetValueOrDefault("ReminderDate"), EditingNote.ReminderDate)
                || !Equals(_noteSnapshot.GetValueOrDefault("IsPrivate"), EditingNote.IsPrivate)
                || !Equals(_noteSnapshot.GetValueOrDefault("IsActive"), EditingNote.IsActive);
        }

        /// <summary>
        /// Check records a change with the old and new values as text, and shows a missing value as
        /// a placeholder. The two booleans are handled separately so they display as yes/no or
        /// active/passive labels instead of True/False. A boolean missing from the snapshot is read
        /// as false.
        /// </summary>
        public List<ChangeDetail> GetNoteChangeDetails()
        {
            var changes = new List<ChangeDetail>();
            if (_noteSnapshot.Count == 0) return changes;
            void Check(string key, string label, object? current)
            {
                var old = _noteSnapshot.GetValueOrDefault(key);
                if (!Equals(old, current))
                    changes.Add(new ChangeDetail(label, old?.ToString() ?? "(bos)", current?.ToString() ?? "(bos)"));
            }
            Check("NoteType", "Not Türü", EditingNote.NoteType);
            Check("Priority", "Öncelik", EditingNote.Priority);
            Check("Subject", "Konu", EditingNote.Subject);
            Check("Content", "İçerik", EditingNote.Content);
            Check("ReminderDate", "Hatırlatma", EditingNote.ReminderDate);
            if (!Equals(_noteSnapshot.GetValueOrDefault("IsPrivate"), EditingNote.IsPrivate))
                changes.Add(new ChangeDetail("Özel Not", (_noteSnapshot.GetValueOrDefault("IsPrivate") as bool? ?? false) ? "Evet" : "Hayır", EditingNote.IsPrivate ? "Evet" : "Hayır"));
            if (!Equals(_noteSnapshot.GetValueOrDefault("IsActive"), EditingNote.IsActive))
                changes.Add(new ChangeDetail("Durum", (_noteSnapshot.GetValueOrDefault("IsActive") as bool? ?? false) ? "Aktif" : "Pasif", EditingNote.IsActive ? "Aktif" : "Pasif"));
            return changes;
        }

        /// <summary>
        /// Ten fields are tracked. Details and AssignedTo are copied into the working copy by
        /// EditCommunication but are not part of the dirty check.
        /// </summary>
        private void CaptureCommunicationSnapshot()
        {
            _communicationSnapshot = new Dictionary<string, object?>
            {
                ["CommunicationType"] = EditingCommunication.CommunicationType,
                ["Direction"] = EditingCommunication.Direction,
                ["ContactId"] = EditingCommunication.ContactId,
                ["CommunicationDate"] = EditingCommunication.CommunicationDate,
                ["Subject"] = EditingCommunication.Subject,
                ["Summary"] = EditingCommunication.Summary,
                ["DurationMinutes"] = EditingCommunication.DurationMinutes,
                ["Outcome"] = EditingCommunication.Outcome,
                ["FollowUpDate"] = EditingCommunication.FollowUpDate,
                ["IsActive"] = EditingCommunication.IsActive
            };
        }

        /// <summary>
        /// Subject, Summary and Outcome are compared as strings with null treated as empty. The
        /// remaining fields, including ContactId, DurationMinutes and both dates, are compared with
        /// object.Equals.
        /// </summary>
        public bool HasUnsavedCommunicationChanges()
        {
            if (_communicationSnapshot.Count == 0) return false;
            return !Equals(_communicationSnapshot.GetValueOrDefault("CommunicationType"), EditingCommunication.CommunicationType)
                || !Equals(_communicationSnapshot.GetValueOrDefault("Direction"), EditingCommunication.Direction)
                || !Equals(_communicationSnapshot.GetValueOrDefault("ContactId"), EditingCommunication.ContactId)
                || !Equals(_communicationSnapshot.GetValueOrDefault("CommunicationDate"), EditingCommunication.CommunicationDate)
                || (_communicationSnapshot.GetValueOrDefault("Subject")?.ToString() ?? "") != (EditingCommunication.Subject ?? "")
                || (_communicationSnapshot.GetValueOrDefault("Summary")?.ToString() ?? "") != (EditingCommunication.Summary ?? "")
                || !Equals(_communicationSnapshot.GetValueOrDefault("DurationMinutes"), EditingCommunication.DurationMinutes)
                || (_communicationSnapshot.GetValueOrDefault("Outcome")?.ToString() ?? "") != (EditingCommunication.Outcome ?? "")
                || !Equals(_communicationSnapshot.GetValueOrDefault("FollowUpDate"), EditingCommunication.FollowUpDate)
                || !Equals(_communicationSnapshot.GetValueOrDefault("IsActive"), EditingCommunication.IsActive);
        }

        /// <summary>
        /// Works the same way as GetNoteChangeDetails: one entry per changed field, with IsActive
        /// shown as active or passive text.
        /// </summary>
        public List<ChangeDetail> GetCommunicationChangeDetails()
        {
            var changes = new List<ChangeDetail>();
            if (_communicationSnapshot.Count == 0) return changes;
            void Check(string key, string label, object? current)
            {
                var old = _communicationSnapshot.GetValueOrDefault(key);
                if (!Equals(old, current))
                    changes.Add(new ChangeDetail(label, old?.ToString() ?? "(bos)", current?.ToString() ?? "(bos)"));
            }
            Check("CommunicationType", "İletişim Türü", EditingCommunication.CommunicationType);
            Check("Direction", "Yön", EditingCommunication.Direction);
            Check("ContactId", "Kontak", EditingCommunication.ContactId);
            Check("CommunicationDate", "Tarih", EditingCommunication.CommunicationDate);
            Check("Subject", "Konu", EditingCommunication.Subject);
            Check("Summary", "Özet", EditingCommunication.Summary);
            Check("DurationMinutes", "Süre (dk)", EditingCommunication.DurationMinutes);
            Check("Outcome", "Sonuç", EditingCommunication.Outcome);
            Check("FollowUpDate", "Takip Tarihi", EditingCommunication.FollowUpDate);
            if (!Equals(_communicationSnapshot.GetValueOrDefault("IsActive"), EditingCommunication.IsActive))
                changes.Add(new ChangeDetail("Durum", (_communicationSnapshot.GetValueOrDefault("IsActive") as bool? ?? false) ? "Aktif" : "Pasif", EditingCommunication.IsActive ? "Aktif" : "Pasif"));
            return changes;
        }
        #endregion
    }
}

/*
 * Holds an employee's identity, card, access flags, fingerprint slots, templates and photo, with
 * value equality over a subset of these fields. TemplateRecord carries one finger's index, two
 * template blobs, an image and a quality byte.
 */
using System.Collections.Generic;

namespace TorleTor
{
    public class EmployeeRecord
    {
        public const int FirstnameMaxlen = 20;
        public const int LastnameMaxlen = 30;

        public long EmployeeId { get; set; }
        public string CardId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int SectionId { get; set; }
        public int FingerprintCount { get; set; }
        public bool GetIoImage { get; set; }
        public bool Manager { get; set; }
        public bool IsIoAllowed { get; set; }
        public bool IsRelayAllowed { get; set; }
        public string ManagerPassword { get; set; }
        public int SensorUserId { get; set; }
        public bool[] Fingerprints { get; set; }
        public List<TemplateRecord> Templates { get; set; }
        public byte[] PersonalImage { get; set; }

        public EmployeeRecord()
        {
            // Ten fingerprint slots, all false at first; Equals reads exactly ten entries from
            // both records.
            Fingerprints = new bool[10];
        }

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			// An exact type match is required, so a subclass instance never equals an
			// EmployeeRecord.
			if (obj.GetType() != typeof (EmployeeRecord))
				return false;
			return Equals((EmployeeRecord) obj);
		}

		/// <summary>
		/// Compares id, card, names, section, fingerprint count, the GetIoImage, Manager and
		/// IsIoAllowed flags and the ten fingerprint slots; IsRelayAllowed, ManagerPassword,
		/// SensorUserId, Templates and PersonalImage play no part.
		/// </summary>
		public bool Equals(EmployeeRecord other)
		{
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;

			if (other.EmployeeId != EmployeeId)
				return false;
			if (other.CardId != CardId)
				return false;
			if (other.FirstName != FirstName)
				return false;
			if (other.LastName != LastName)
				return false;
			if (other.SectionId != SectionId)
				return false;
			if (other.FingerprintCount != FingerprintCount)
				return false;
			if (other.GetIoImage != GetIoImage)
				return false;
			if (other.Manager != Manager)
				return false;
			if (other.IsIoAllowed != IsIoAllowed)
				return false;
			for (int i = 0; i < 10; i++)
			{
				if (other.Fingerprints[i] != Fingerprints[i])
					return false;  
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Uses EmployeeId and CardId only, both of which Equals compares, so equal records get
			// equal hash codes.
			return (EmployeeId.GetHashCode()*397) ^ (CardId != null ? CardId.GetHashCode() : 0);
		}

    }

    public class TemplateRecord
    {
        public short FingerIndex { get; set; }
        public byte[] Template1 { get; set; }
        public byte[] Template2 { get; set; }
        public byte[] TemplateImage { get; set; }
        public byte Quality { get; set; }

       
       
    }

   
}

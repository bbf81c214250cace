/*
 * Represents one mail account: its id, login names, stored password, name, forwarding target and
 * the domain group it belongs to, serialized to and from JSON by System.Text.Json. ParentGroupId
 * never reads as empty and falls back to "_default".
 */
using taldalio.utils;
using System.Text.Json.Serialization;

namespace taldalio.data
{
    public class Account
    {
        /// <summary>
        /// The public ParentGroupId property, not this backing field, is what appears in the JSON.
        /// </summary>
        [JsonIgnore]
        private string parentGroupId = "_default";

        /// <summary>
        /// The "n" format gives 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("n");
        public List<string> Logins { get; set; } = new List<string>();
        public bool KeepCopies { get; set; } = false;
        public string Password { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string ForwardTo { get; set; } = string.Empty;
        public string ParentGroupId { 
            get { 
                // A null or empty value is replaced by "_default" on read, so serialization also
                // writes "_default".
                if (string.IsNullOrEmpty(parentGroupId))
                {
                    parentGroupId = "_default";
                }
                return parentGroupId; 
            } 
            set => parentGroupId = value; 
        }
        public int RecNo { get; set; } = -1;

        /// <summary>
        /// For example "Ann" and "Lee" give "Ann Lee", while an empty FirstName with LastName "Lee"
        /// gives " Lee", which Trim turns into "Lee".
        /// </summary>
        public string GetFullName()
        {
            string fullname = FirstName;
            if ( String.IsNullOrEmpty(LastName) == false )
            {
                fullname += " " + LastName;
            }
            return fullname?.Trim() ?? string.Empty;
        }

    }
}

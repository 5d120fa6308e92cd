/*
 * Holds one remote client's permission flags, each a bool whose setter ignores unchanged values,
 * raises PropertyChanged and, through OnPropertyChanged, asks the shared client list to save.
 * Setters keep three dependency pairs: turning on ModifyPlaylist, ComputerFull or ModifyLibrary
 * also turns on AddToEndOfPlaylist, ComputerLimited or EditRating, and turning one of those off
 * turns its dependent off. Read is derived: it reports true whenever any other flag is set, and
 * clearing it clears every flag. The counting and All/Any/None helpers work over the ten flags
 * other than Read, and GetJson exports all eleven as key/value pairs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MediaMonkey_Remote_Library.Annotations;
using Newtonsoft.Json.Linq;
using NLog;

namespace MediaMonkey_Remote_Library.Communication.Client
{
    public class RemoteClientPermissions : INotifyPropertyChanged
    {
        private bool _addToEndOfPlaylist;
        /// <summary>
        /// Only the explicitly set part of Read; the Read getter also reports true when any other
        /// flag is on.
        /// </summary>
        private bool _read;
        private bool _computerLimited;
        private bool _editRating;
        private string _group;
        private string _groupDescription;
        private bool _mediaControls;
        private bool _modifyPlaylist;
        private bool _modifyEqualizer;
        private bool _computerFull;
        private bool _modifyLibrary;
        private bool _setSleepTimer;
        private bool _editVolumes;

        /// <summary>
        /// Uses ordinal string equality, so assigning the same text raises no event and causes no
        /// save.
        /// </summary>
        public string Group
        {
            get => _group;
            set
            {
                if (value == _group) return;
                _group = value;
                OnPropertyChanged();
            }
        }

        public string GroupDescription
        {
            get => _groupDescription;
            set
            {
                if (value == _groupDescription) return;
                _groupDescription = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A plain auto-property with no notification, so changing it alone does not trigger a
        /// save.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// The getter calls Any(), which reads only the ten other flags, so it cannot recurse into
        /// itself. The setter has no equality guard, so every assignment raises events and saves
        /// even when the value is the same.
        /// </summary>
        public bool Read
        {
            get => Any() || _read;
            set
            {
                _read = value;
                OnPropertyChanged();

                // Clearing Read clears every flag through its own setter, so the dependency
                // cascades and saves still run. Afterwards Any() is false, so Read reports false.
                // Setting Read true turns on nothing else.
                if (!_read)
                {
                    MediaControls      = false;
                    AddToEndOfPlaylist = false;
                    ModifyPlaylist     = false;
                    ModifyEqualizer    = false;
                    ComputerLimited    = false;
                    ComputerFull       = false;
                    EditRating         = false;
                    ModifyLibrary      = false;
                    SetSleepTimer      = false;
                    EditVolumes        = false;
                }
            }
        }

        public bool MediaControls
        {
            get => _mediaControls;
            set
            {
                if (value.Equals(_mediaControls)) return;
                _mediaControls = value;
                OnPropertyChanged();
            }
        }

        public bool AddToEndOfPlaylist
        {
            get => _addToEndOfPlaylist;
            set
            {
                if (value.Equals(_addToEndOfPlaylist)) return;
                _addToEndOfPlaylist = value;
                OnPropertyChanged();

                // Clearing the prerequisite also clears ModifyPlaylist. That setter only acts on
                // true, and the equality guards stop any ping-pong between the two.
                if (!value)
                {
                    ModifyPlaylist = false;
                }
            }
        }

        public bool ModifyPlaylist
        {
            get => _modifyPlaylist;
            set
            {
                if (value.Equals(_modifyPlaylist)) return;
                _modifyPlaylist = value;
                OnPropertyChanged();

                // Enabling ModifyPlaylist forces its prerequisite on. AddToEndOfPlaylist's own
                // cascade only runs on false, so nothing is undone.
                if (value)
                {
                    AddToEndOfPlaylist = true;
                }
            }
        }

        public bool ModifyEqualizer
        {
            get => _modifyEqualizer;
            set
            {
                if (value.Equals(_modifyEqualizer)) return;
                _modifyEqualizer = value;
                OnPropertyChanged();
            }
        }

        public bool ComputerLimited
        {
            get => _computerLimited;
            set
            {
                if (value.Equals(_computerLimited)) return;
                _computerLimited = value;
                OnPropertyChanged();
                // Same pairing as the playlist flags: ComputerFull can only be on while
                // ComputerLimited is on.
                if (!value)
                {
                    ComputerFull = false;
                }
            }
        }

        public bool ComputerFull
        {
            get => _computerFull;
            set
            {
                if (value.Equals(_computerFull)) return;
                _computerFull = value;
                OnPropertyChanged();
                if (value)
                {
                    ComputerLimited = true;
                }
            }
        }

        public bool EditRating
        {
            get => _editRating;
            set
            {
                if (value.Equals(_editRating)) return;
                _editRating = value;
                OnPropertyChanged();
                // Same pairing again: ModifyLibrary can only be on while EditRating is on.
                if (!value)
                {
                    ModifyLibrary = false;
                }
            }
        }

        public bool ModifyLibrary
        {
            get => _modifyLibrary;
            set
            {
                if (value.Equals(_modifyLibrary)) return;
                _modifyLibrary = value;
                OnPropertyChanged();
                if (value)
                {
                    EditRating = true;
                }
            }
        }

        public bool SetSleepTimer
        {
            get => _setSleepTimer;
            set
            {
                if (value.Equals(_setSleepTimer)) return;
                _setSleepTimer = value;
                OnPropertyChanged();
            }
        }

        public bool EditVolumes
        {
            get => _editVolumes;
            set
            {
                if (value.Equals(_editVolumes)) return;
                _editVolumes = value;
                OnPropertyChanged();
            }
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Read is copied first. A false Read clears all of the target's flags, and a true one
        /// leaves them to be overwritten below. Because Read is derived, the target's stored read
        /// bit becomes true whenever the source has any flag set. Group, GroupDescription and
        /// Password are not copied, and every assignment that changes a value saves.
        /// </summary>
        public void DuplicateTo(RemoteClientPermissions to)
        {
            to.Read              = Read;
            to.MediaControls     = MediaControls;
            to.AddToEndOfPlaylist = AddToEndOfPlaylist;
            to.ModifyPlaylist    = ModifyPlaylist;
            to.ModifyEqualizer   = ModifyEqualizer;
            to.ComputerLimited   = ComputerLimited;
            to.ComputerFull      = ComputerFull;
            to.EditRating        = EditRating;
            to.ModifyLibrary     = ModifyLibrary;
            to.SetSleepTimer     = SetSleepTimer;
            to.EditVolumes       = EditVolumes;
        }

        /// <summary>
        /// Same order as GetJson minus the first entry. Read is left out so that Any() can feed the
        /// Read getter without recursion.
        /// </summary>
        private bool[] AllProperties()
        {
            return new[]
            {
                MediaControls ,
                AddToEndOfPlaylist,
                ModifyPlaylist,
                ModifyEqualizer,
                ComputerLimited,
                ComputerFull,
                EditRating,
                ModifyLibrary,
                SetSleepTimer,
                EditVolumes
            };
        }
        
        /// <summary>
        /// Ten flags plus one for Read, so this is always 11.
        /// </summary>
        public int Count() => AllProperties().Length + 1;

        /// <summary>
        /// Example: with only MediaControls and EditRating on, this gives 2 + 1 = 3, because Read
        /// reports true whenever any flag is set.
        /// </summary>
        public int PermittedCount() => AllProperties().Count(p => p) + (Read ? 1 : 0);

        /// <summary>
        /// Read is not included, so this is true when all ten other flags are on, whatever _read
        /// holds.
        /// </summary>
        public bool All()
        {
            return AllProperties().All(p => p);
        }

        public bool Any()
        {
            return AllProperties().Any(p => p);
        }

        /// <summary>
        /// True when no flag is set, even if Read was set true explicitly.
        /// </summary>
        public bool None()
        {
            return AllProperties().All(p => !p);
        }

        /// <summary>
        /// Raises the event for the changed property and then for Read, since Read's value depends
        /// on every flag. The nested call passes Read and so stops there. Both calls reach the save
        /// below, so one change saves twice.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            if (propertyName != nameof(Read))
            {
                OnPropertyChanged(nameof(Read));
            }

            try
            {
                // With no server instance or client list, changes stay in memory and nothing is
                // saved.
                if (MMRS.Instance != null && MMRS.Instance.Clients != null)
                {
                    MMRS.Instance.Clients.Save();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to save permissions.");
            }
        }

        /// <summary>
        /// Produces {"perms":[{"key":...,"value":...}, ...]} with eleven entries. The first entry
        /// carries Read under its connect label, and the rest follow the AllProperties order.
        /// </summary>
        public JObject GetJson()
        {
            // Don't include Password here, doesn't make much sense.
            JArray perms = new JArray
            {
                JObject.FromObject(new {
                    key="Connect to server",
                    value=Read
                }),
                JObject.FromObject(new {
                    key="General media controls",
                    value=MediaControls
                }),
                JObject.FromObject(new {
                    key="Add to end of playlist",
                    value=AddToEndOfPlaylist
                }),
                JObject.FromObject(new {
                    key="Modify playlist",
                    value=ModifyPlaylist
                }),
                JObject.FromObject(new {
                    key="Modify equalizer",
                    value=ModifyEqualizer
                }),
                JObject.FromObject(new {
                    key="Limited computer menu permissions",
                    value=ComputerLimited
                }),
                JObject.FromObject(new {
                    key="Full computer menu permissions",
                    value=ComputerFull
                }),
                JObject.FromObject(new {
                    key="Change ratings on tracks",
                    value=EditRating
                }),
                JObject.FromObject(new {
                    key="Modify library (not yet implemented)",
                    value=ModifyLibrary
                }),
                JObject.FromObject(new {
                    key="Set sleep timer",
                    value=SetSleepTimer
                }),
                JObject.FromObject(new {
                    key="Change volumes",
                    value=EditVolumes
                })
            };

            return new JObject {
                        {"perms", perms}
                    };
        }
    }
}

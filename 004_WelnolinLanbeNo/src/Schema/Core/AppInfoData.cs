/*
 * Defines the data contracts for asking for application information and reading it back: an
 * AppInfoRequest yields an AppInfoResponse holding an AppInfo, whose Changelog holds entries with
 * raw two-string detail pairs. GetEntryDetails turns those pairs into typed EntryDetail values,
 * and the Have properties test for null or empty arrays before use.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System;
	using System.Runtime.Serialization;

	[DataContract]
	internal sealed class AppInfo {
		[DataMember]public Changelog Changelog;
		[DataMember]public string ChecksumMd5;
		[DataMember]public string Date;
		[DataMember]public string FileType;
		[DataMember]public string[] Locations;
		[DataMember]public string Name;
		[DataMember]public string RunArguments;
		[DataMember]public string Severity;
		[DataMember]public string Version;
		[DataMember]public string VersionSuffix;
		
		public bool HaveLocations { get { return Locations != null && Locations.Length > 0; } }
	}//sealed class
	
	[DataContract]
	internal sealed class AppInfoRequest : WPRequest<AppInfoResponse> {
		[DataMember]public WPApp App;
		[DataMember]public string AppName;
	}//sealed class
	[DataContract]
	internal sealed class AppInfoResponse : WPResponse {
		[DataMember]public AppInfo Application;
	}//sealed class
	
	[DataContract]
	internal sealed class Changelog {
		[DataMember]public Entry[] Entries;
		
		public bool HaveEntries { get { return Entries != null && Entries.Length > 0; } }
		
		[DataContract]
		public sealed class Entry {
			[DataMember]public string Date;
			[DataMember]public string[][] Details;
			[DataMember]public string Suffix;
			[DataMember]public string Version;
			
			public bool HaveDetails { get { return Details != null && Details.Length > 0; } }
			
			/// <summary>
			/// Call only once HaveDetails is true, since a null Details throws on Length. Each
			/// output slot matches its input index. A pair that is not exactly two strings, whose
			/// first string does not parse as an EntryDetailKind, or whose text is null or empty
			/// becomes a KnownIssue placeholder. For example, ["Fix","crash"] gives Fix: crash,
			/// while ["Fix"] gives the placeholder.
			/// </summary>
			public EntryDetail[] GetEntryDetails() {
				var entryDetails = new EntryDetail[Details.Length];
				for (int i = 0, n = entryDetails.Length; i < n; ++i) {
					var pair = Details[i];
					if (pair != null && pair.Length == 2 && Enum.TryParse<EntryDetailKind>(pair[0], out var kind) && !string.IsNullOrEmpty(pair[1])) {
						entryDetails[i] = new EntryDetail(kind, pair[1]);
					} else {
						entryDetails[i] = new EntryDetail(EntryDetailKind.KnownIssue, "Changelog.Entry DETAILS ERROR");
					}
				}
				return entryDetails;
			}//func
		}//sealed class
		
		public enum EntryDetailKind { New, Fix, KnownIssue }
		public struct EntryDetail {
			public readonly EntryDetailKind Kind;
			public readonly string Text;
			
			public EntryDetail(EntryDetailKind kind, string text) {
				this.Kind = kind;
				this.Text = text;
			}//cctor
			
			public override string ToString() => this.Kind.ToString() + ": " + this.Text;
		}//struct
	}//sealed class
}//ns

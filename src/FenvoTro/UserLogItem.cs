/*
 * Holds one user log record as six serializable data-contract members, which outside code can only
 * read.
 */
using System;
using System.Runtime.Serialization;

namespace FenvoTro {

  [DataContract]
  public class UserLogItem {

    [DataMember]
    public DateTime DateTime { get; private set; }

    [DataMember]
    public string SID { get; private set; }

    [DataMember]
    public string Action { get; private set; }

    [DataMember]
    public string Process { get; private set; }

    [DataMember]
    public string Path { get; private set; }

    [DataMember]
    public string Hash { get; private set; }

    /// <summary>
    /// Stores each argument unchanged, with no checks, so null or empty strings are kept as given.
    /// </summary>
    public UserLogItem(DateTime dateTime, string sid, string action, string process, string path, string hash) {
      DateTime = dateTime;
      SID = sid;
      Action = action;
      Process = process;
      Path = path;
      Hash = hash;
    }
  }
}

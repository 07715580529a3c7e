namespace CyveTor.Db.SharedDb;

/// <summary>Which database of the program: the core database (timelines, changelogs) or the reports database.</summary>
public enum DatabaseType
{
    Core,
    Client = Core,
    Embedded = Core,
    Sqlite = Core,
    Unknown = Core,
    Reports,
    ClientReports = Reports,
    Server,
    ServerReports,
}

namespace PriteTro;

// What each staged folder is called in the destination: the folder it is copied from, and the cloud
// name it is given.
public sealed record CopyFolder(string Path, string CloudName);

/*
 * Serializable class with two public string fields holding version values.
 */
using System;

[Serializable]
public class VersionResponse
{
	public string version;
	public string version_launcher;
}

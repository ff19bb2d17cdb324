/*
 * Keeps a copy of an assembly file in a directory and removes such copies. A copy is skipped,
 * returning true, when the destination already matches the source in last write time and length.
 * False is returned only when the source does not exist or its path equals the destination path,
 * ignoring case.
 */
using System;
using System.IO;

public class Vee2NetUtils : MarshalByRefObject
{
	public static bool CopyAssemblyToDirectory(string destDir, string assemblySrcPath)
	{
		string assemblyDestPath = null;
		return CopyAssemblyToDirectory(destDir, assemblySrcPath, true, ref assemblyDestPath);
	}

	public static bool CopyAssemblyToDirectory(string destDir, 
		string assemblySrcPath, 
		bool catchIOException,
		ref string assemblyDestPath)
	{
		string assemblyName = Path.GetFileName(assemblySrcPath);
		assemblyDestPath = Path.Combine(destDir, assemblyName);
		FileInfo srcInfo = new FileInfo(assemblySrcPath);
		FileInfo  destinfo = new FileInfo(assemblyDestPath);

		if (srcInfo.Exists && destinfo.Exists)
		{
			// Both sides are local LastWriteTime values, so they compare like for like.
			DateTime utcWriteTime = destinfo.LastWriteTime;
			if (DateTime.Equals(srcInfo.LastWriteTime, utcWriteTime) && srcInfo.Length == destinfo.Length)
				return true;
		}
		if ((string.Compare(assemblyDestPath, assemblySrcPath, true) != 0) && File.Exists(assemblySrcPath))
		{
			// With catchIOException true, an IOException from the copy is swallowed and true is
			// still returned; otherwise any copy exception reaches the caller.
			if (catchIOException)
			{
				try
				{
					File.Copy(assemblySrcPath, assemblyDestPath, true);
					// try to clear the read only (copied from windows read only)
					try
					{
						destinfo = new FileInfo(assemblyDestPath);
						// Clears only the ReadOnly bit and keeps every other attribute; any
						// failure here is ignored.
						destinfo.Attributes = destinfo.Attributes & ~FileAttributes.ReadOnly;
					}
					catch (Exception){}
				}
				catch (IOException){}//Someone may be using this DLL??? Let is happen.
			}
			else
			{
				File.Copy(assemblySrcPath, assemblyDestPath, true);
			}
			return true;
		}
		return false;
	}

	public static void RemoveAssemblyFromDirectory(string destDir, string assemblyPath)
	{
		string assemblyName = Path.GetFileName(assemblyPath);
		string assemblyDestPath = Path.Combine(destDir, assemblyName);
		// Any exception from the delete is swallowed, so the caller gets no sign of failure.
		try
		{
			File.Delete(assemblyDestPath);
		}
		catch (IOException)//Someone may be using this DLL??? Let is happen.
		{
		}
		catch (Exception)
		{
		}
	}
}

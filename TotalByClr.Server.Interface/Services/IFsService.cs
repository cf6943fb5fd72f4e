using System;
using System.Collections.Generic;
using System.IO;

namespace TotalByClr.Server.Interface
{
	/// <summary>
	/// File system service contract; it is IDisposable, so whoever holds it must dispose it.
	/// Initialize hands it an id plus the progress, log and request callbacks, and
	/// InitializeParameters supplies the settings location and interface version. PutFile, GetFile,
	/// Move and Copy all default to FileMode.CreateNew, which in System.IO means the target must
	/// not already exist; overwriting or appending needs another mode passed explicitly. C# copies
	/// optional parameter defaults into each call site at compile time, and only calls made through
	/// this interface type see these defaults, so changing one here needs callers rebuilt.
	/// remoteFileSystemInfo may be null, and deleteOnSuccess stays false unless asked for. Execute
	/// takes path by ref, so the implementation may hand back a different path; owner defaults to
	/// IntPtr.Zero. CreateDirectory, RemoveDirectory and DeleteFile report only a Boolean, while
	/// transfers report a FileOperationResult.
	/// </summary>
	public interface IFsService : IDisposable
	{
		/// <summary>
		/// Gets the name of the file system service.
		/// </summary>
		/// <value>The name.</value>
		String Name { get; }

		/// <summary>
		/// Initializes the file system service for interaction with the Wcf library.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="progressCallback">The progress callback.</param>
		/// <param name="logMessage">The log message.</param>
		/// <param name="reqestCallback">The reqest callback.</param>
        void Initialize(int id, ProgressCallback progressCallback, LogMessageCallback logMessage, RequestCallback reqestCallback);

		/// <summary>
		/// Initializes the service parameters.
		/// </summary>
		/// <param name="serviceParameters">The service parameters.</param>
		void InitializeParameters(ServiceParameters serviceParameters);

		/// <summary>
		/// Gets the file system infos, files and directories, of the specified file system path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>A <see cref="NetFileSystemInfo"/> instances representing the files and directories from the specified path.</returns>
		IEnumerable<NetFileSystemInfo> GetFileSystemInfos(String path);

		/// <summary>
		/// Creates a directory on the specified file system path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>A <see cref="Boolean"/> indicating whether the directory was created.</returns>
		Boolean CreateDirectory(String path);

		/// <summary>
		/// Removes a directory from the specified file system path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>A <see cref="Boolean"/> indicating whether the directory was removed.</returns>
		Boolean RemoveDirectory(String path);

		/// <summary>
		/// Deletes a file from the specified file system path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>A <see cref="Boolean"/> indicating whether the file was deleted.</returns>
		Boolean DeleteFile(String path);

		/// <summary>
		/// Gets the existence of a file or directory on the specified file system path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>A <see cref="FileExistence"/> indicating whether the specified file system path exists.</returns>
		FileExistence Exists(String path);

		/// <summary>
		/// Put a copy of a local file to the specified file system path or copy a file from the specified file system to another specified file system path.
		/// </summary>
		/// <param name="localPath">The local path.</param>
		/// <param name="remotePath">The remote path.</param>
		/// <param name="fileMode">The file mode.</param>
		/// <param name="existanceFlags">The existance flags.</param>
		/// <returns>A <see cref="FileOperationResult"/> indicating the operational result of the file system put or copy.</returns>
		FileOperationResult PutFile(String localPath, String remotePath, FileMode fileMode = FileMode.CreateNew, FileExistenceHint existanceFlags = FileExistenceHint.None);

		/// <summary>
		/// Gets a copy of the remote file from the specified file system path to a specified local file.
		/// </summary>
		/// <param name="remotePath">The remote path.</param>
		/// <param name="localPath">The local path.</param>
		/// <param name="fileMode">The file mode.</param>
		/// <param name="remoteFileSystemInfo">The remote file system info.</param>
		/// <param name="deleteOnSuccess">if set to <c>true</c> [delete on success].</param>
		/// <returns>A <see cref="FileOperationResult"/> indicating the operational result of the file system get.</returns>
		FileOperationResult GetFile(String remotePath, String localPath, FileMode fileMode = FileMode.CreateNew, NetRemoteFileSystemInfo remoteFileSystemInfo = null, Boolean deleteOnSuccess = false);

		/// <summary>
		/// Move the specified remote source file in the remote file system to the specified remote target path in the remote file system.
		/// </summary>
		/// <param name="sourcePath">The source path.</param>
		/// <param name="targetPath">The target path.</param>
		/// <param name="fileMode">The file mode.</param>
		/// <param name="remoteFileSystemInfo">The remote file system info.</param>
		/// <returns>A <see cref="FileOperationResult"/> indicating the operational result of the file system move.</returns>
		FileOperationResult Move(String sourcePath, String targetPath, FileMode fileMode = FileMode.CreateNew, NetRemoteFileSystemInfo remoteFileSystemInfo = null);

		/// <summary>
		/// Copy the specified remote source file from the remote file system to a specified local target file.
		/// </summary>
		/// <param name="sourcePath">The source path.</param>
		/// <param name="targetPath">The target path.</param>
		/// <param name="fileMode">The file mode.</param>
		/// <param name="remoteFileSystemInfo">The remote file system info.</param>
		/// <returns>A <see cref="FileOperationResult"/> indicating the operational result of the file system copy.</returns>
		FileOperationResult Copy(String sourcePath, String targetPath, FileMode fileMode = FileMode.CreateNew, NetRemoteFileSystemInfo remoteFileSystemInfo = null);

		/// <summary>
		/// Executes the specified verb for the file at the specified path in the file system.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="executionVerb">The execution verb.</param>
		/// <param name="args">The args.</param>
		/// <param name="owner">The owner.</param>
		/// <returns>An <see cref="ExecutionResult"/> indicating how the execution was handled.</returns>
		ExecutionResult Execute(ref String path, ExecutionVerbs executionVerb, String args, IntPtr owner = default(IntPtr));
	}
}

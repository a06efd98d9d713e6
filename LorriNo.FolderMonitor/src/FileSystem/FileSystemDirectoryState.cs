/*
 * Builds a directory tree in memory by walking a folder through an IFileSystemHelper, filling the
 * inherited directory and file collections. Populate checks or creates the root folder, then
 * recurses into each subfolder with a child state that shares the same matcher, and then lists the
 * files. A subfolder is kept if its own name matches the filter or if anything beneath it survived
 * filtering. File entries keep the helper and their folder path so their contents can be read
 * later.
 */
using LanvoTec.IO.FileSystem;
using LorriNo.DirectoryState.Common;
using Microsoft.Extensions.FileSystemGlobbing;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.FolderMonitor.FileSystem
{
    /*
     * DirectoryState with the added feature of being able to Populate itself
     */
    public class FileSystemDirectoryState : DirectoryState.Common.DirectoryState
    {
        private readonly Matcher _matcher;

        /// <summary>
        /// Makes a root with an empty name and no parent; a null matcher turns filtering off.
        /// </summary>
        public FileSystemDirectoryState(Matcher matcher = null)
        {
            _name = "";
            _parent = null;
            _matcher = matcher;
        }
        /// <summary>
        /// Used for child nodes made during Populate; the child takes the parent's matcher.
        /// </summary>
        private FileSystemDirectoryState(Matcher matcher, IDirectoryState parent, string name)
        {
            _name = name;
            _parent = parent;
            _matcher = matcher;
        }

        /// <summary>
        /// Returns the path unchanged. When the directory is missing, it creates the directory if
        /// createFolder is set and otherwise throws ArgumentException.
        /// </summary>
        private async Task<string> CheckFolder(string path, bool createFolder, IFileSystemHelper fileSystemHelper, CancellationToken cancellationToken)
        {
            if (!await fileSystemHelper.DirectoryExists(path, cancellationToken))
            {
                if (!createFolder)
                {
                    throw new ArgumentException("Directory " + path + " does not exist.");
                }

                await fileSystemHelper.CreateFolder(path, cancellationToken);
            }

            return path;
        }

        /*
        * This method will go into the path directory (which at the moment is created outside directorystate dir)
        * and load folders and files into this directorystate object.
        */
        public async Task Populate(string path, IFileSystemHelper fileSystemHelper, bool createFolder, CancellationToken cancellationToken)
        {
            path = await CheckFolder(path, createFolder, fileSystemHelper, cancellationToken);

            var dirs = await fileSystemHelper.EnumerateDirectories(path, cancellationToken);
            // Only the root may be created, because the recursive call passes false. A subfolder
            // that disappears between listing and checking makes CheckFolder throw.
            foreach (var folder in dirs) {
                // Create FileSystemDirectoryState with correct name for every folder
                var subFolder = new FileSystemDirectoryState(_matcher, this, folder);

                // Populate subfolders recursively
                await subFolder.Populate(System.IO.Path.Combine(path, folder), fileSystemHelper, false, cancellationToken);
                // A folder that neither matches nor holds any kept entry is dropped, so the tree
                // keeps only the paths that lead to matched items.
                if (MatchesFilter(folder) || subFolder.Files.Any() || subFolder.Directories.Any())
                {
                    _directories.Add(subFolder);
                }
            }

            var files = await fileSystemHelper.EnumerateFiles(path, cancellationToken);
            foreach (var file in files) {
                // Files that fail the filter are left out entirely, and they also do not count
                // towards keeping their folder.
                if (MatchesFilter(file.Name))
                {
                    _files.Add(new FileSystemFile(path, fileSystemHelper, file.Name, file.Length, file.LastWriteTimeUtc, this));
                }
            }
        }

        /// <summary>
        /// With no matcher every name passes. Otherwise the name is joined to this state's FullPath
        /// before matching, so patterns are tested against that combined path and not the bare
        /// name.
        /// </summary>
        private bool MatchesFilter(string path)
        {
            if (_matcher == null) {
                return true;
            }

            var toBeMatched = System.IO.Path.Combine(FullPath, path);
            if (_matcher.Match(toBeMatched).HasMatches) {
                return true;
            }

            return false;
        }
    }
}

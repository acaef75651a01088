/*
 * Keeps projects on disk under a root directory read from the PROJECTS_STORE_ROOT_DIRPATH
 * variable, laid out as root/customer/project with manifest.xml in each project directory.
 * Manifests are read through one shared XmlSerializer and checked for duplicate field names before
 * use. Opening from the server first finds the local project by scanning the manifests for its ID,
 * or creates a stub. It then requests content with the local manifest's timestamp and lets
 * CloudProject.Update write that content if it is newer. CloudProject calls back into this store
 * for directory paths, manifest loading and timestamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaZo.Cloud.Protocol;
using ZalvaZo.Common;
using ZalvaZo.Common.Logging;
using System.IO;
using System.Xml.Serialization;
using ZalvaZo.Common.Variables;

namespace ZalvaZo.Cloud.BL
{
	public class Variables
	{
		// root of working directory to store projects
		public static Variable<string> PROJECTS_STORE_ROOT_DIRPATH = new Variable<string>("PROJECTS_STORE_ROOT_DIRPATH");
	}

	public interface IProjectStore
	{
		CloudProject OpenProjectFromDirectory(string dirPath);
		CloudProject OpenProjectFromServer(string webServerUrl, string authToken, int projectId);
		string GetProjectLocation(string absOrRelDirPath);
		DateTime GetManifestLastModifiedDate(string projectDirPath);
	}

	public class ProjectStore : IProjectStore
	{
		/// <summary>
		/// XmlSerializer generates serialization code for each type, so one static instance is
		/// reused for every load and save.
		/// </summary>
		private static XmlSerializer ManifestSerializer = new XmlSerializer(typeof(ProjectManifestXml));

		private IVariableProvider variables;
		private string projectsDirPath;

		/// <summary>
		/// Creates the root directory if needed, so the directory scans below can list it.
		/// </summary>
		public ProjectStore(IVariableProvider variables)
		{
			this.variables = variables;
			this.projectsDirPath = this.variables.GetVariable<string>(Variables.PROJECTS_STORE_ROOT_DIRPATH);

			FileHelpers.EnsureDirectory(this.projectsDirPath);
		}
		

		/// <summary>
		/// A rooted path is returned unchanged; a relative one is placed under the root, so
		/// "Cust\Proj" becomes root\Cust\Proj.
		/// </summary>
		public string GetProjectLocation(string absOrRelDirPath)
		{
			string dirPath;
			if (Path.IsPathRooted(absOrRelDirPath))
				dirPath = absOrRelDirPath;
			else
				dirPath = Path.Combine(projectsDirPath, absOrRelDirPath);

			return dirPath;
		}

		/// <summary>
		/// The project ID comes from the manifest, not from the directory name; a missing
		/// manifest.xml makes opening the file throw.
		/// </summary>
		public CloudProject OpenProjectFromDirectory(string absOrRelDirPath)
		{
			string dirPath = GetProjectLocation(absOrRelDirPath);

			ProjectManifestXml manifest = LoadManifest(dirPath);

			return new CloudProject(this, manifest.ProjectID, dirPath, manifest);
		}

		/// <summary>
		/// The HTTP service is resolved with an anonymous object whose property names match
		/// HttpService's constructor parameters. It is used for one GET and disposed before the
		/// content is written. A stub sends DateTime.MinValue as lastModified.
		/// </summary>
		public CloudProject OpenProjectFromServer(string webServerUrl, string authToken, int projectId)
		{
			var project = OpenOrCreateProject(projectId);
			
			ProjectDTO projectDTO;
			using(IHttpService service = DIContainer.Instance.Resolve<IHttpService>(new { webServerUrl = webServerUrl, authToken = authToken }))
				projectDTO = service.Get<ProjectDTO>("api/project/GetContent/" + projectId + "?lastModified=" + project.LastModified.ToISOString());

			project.Update(projectDTO);
			project.Dump();
			
			return project;
		}

		/// <summary>
		/// Scans two levels, customer directories and then project directories, loading each
		/// manifest; a directory without a readable, valid manifest makes the scan throw. The first
		/// match is reopened through OpenProjectFromDirectory, which reads its manifest again; no
		/// match yields a stub holding only the ID.
		/// </summary>
		public CloudProject OpenOrCreateProject(int projectId)
		{
			// each project is stored in its own subfolder inside Projects folder
			string[] customerDirs = Directory.GetDirectories(projectsDirPath);
			foreach (var customerDirPath in customerDirs)
			{
				string[] projectDirPaths = Directory.GetDirectories(customerDirPath);
				foreach(string projectDirPath in projectDirPaths)
				{
					ProjectManifestXml manifest = LoadManifest(projectDirPath);
					if(manifest.ProjectID == projectId)
					{
						return OpenProjectFromDirectory(projectDirPath);
					}
				}
			}

			return new CloudProject(this, projectId);
		}

		/// <summary>
		/// Runs the same scan as OpenOrCreateProject but returns the manifest, and its directory
		/// through the out parameter; both are null when no project has the ID.
		/// </summary>
		public ProjectManifestXml FindManifest(int projectId, out string foundProjectDirPath)
		{
			foundProjectDirPath = null;
			// each project is stored in its own subfolder inside Projects folder
			string[] customerDirs = Directory.GetDirectories(projectsDirPath);
			foreach (var customerDirPath in customerDirs)
			{
				string[] projectDirPaths = Directory.GetDirectories(customerDirPath);
				foreach (string projectDirPath in projectDirPaths)
				{
					ProjectManifestXml manifest = LoadManifest(projectDirPath);
					if (manifest.ProjectID == projectId)
					{
						foundProjectDirPath = projectDirPath;
						return manifest;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// FileMode.Create replaces any existing manifest; the manifest is written as given,
		/// without Validate.
		/// </summary>
		public void SaveManifest(ProjectManifestXml manifest, string projectDirPath)
		{
			string filePath = GetManifestFilePath(projectDirPath);
			using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
				ManifestSerializer.Serialize(fs, manifest);
		}

		/// <summary>
		/// Every manifest returned here has passed Validate; other readers may share the file while
		/// it is open.
		/// </summary>
		public ProjectManifestXml LoadManifest(string projectDirPath)
		{
			string filePath = GetManifestFilePath(projectDirPath);
			using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				ProjectManifestXml manifest = (ProjectManifestXml)ManifestSerializer.Deserialize(fs);
				Validate(manifest);
				return manifest;
			}
		}

		public DateTime GetManifestLastModifiedDate(string projectDirPath)
		{
			string filePath = GetManifestFilePath(projectDirPath);
			return File.GetLastWriteTime(filePath);
		}

		/// <summary>
		/// Sources must be unique, and non-null targets must be unique, both compared
		/// case-sensitively by the default string comparer, so "Member.Name" and "member.name" are
		/// both accepted. Unique targets let MapMember use them as dictionary keys.
		/// </summary>
		private void Validate(ProjectManifestXml manifest)
		{
			// validate manifest content here, e.g. check for duplicate names...
			HashSet<string> fieldNames = new HashSet<string>();
			foreach (var field in manifest.Fields)
			{
				if (fieldNames.Contains(field.Source))
					throw new Exception("Multiple fields with the same source name: " + field.Source + " were found");
				fieldNames.Add(field.Source);
			}

			fieldNames.Clear();
			foreach (var field in manifest.Fields)
			{
				if (field.Target == null)
					continue; // no mapping for this field
				if (fieldNames.Contains(field.Target))
					throw new Exception("Multiple fields with the same target name: " + field.Target + " were found");
				fieldNames.Add(field.Target);
			}
		}

		private string GetManifestFilePath(string projectDirPath)
		{
			return Path.Combine(projectDirPath, "manifest.xml");
		}

		/// <summary>
		/// The project directory is root/CustomerName/Name; names that resolve outside the root,
		/// such as ..\..\x, are rejected.
		/// </summary>
		public string GetProjectDirPath(ProjectDTO project)
		{
			string projectDirPath = Path.Combine(Path.Combine(projectsDirPath, project.CustomerName), project.Name);
			EnsureInsideDirectory(projectsDirPath, projectDirPath);
			return projectDirPath;
		}

		/// <summary>
		/// Same containment rule as in CloudProject: full paths, one trailing separator on the
		/// base, and a case-insensitive prefix test.
		/// </summary>
		private static void EnsureInsideDirectory(string baseDirPath, string path)
		{
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirPath) ? "." : baseDirPath)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new Exception("Path " + path + " is outside of directory " + baseDirPath);
		}
		
	}
}

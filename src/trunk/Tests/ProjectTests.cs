using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZalvaZo.Cloud.BL;
using ZalvaZo.Cloud.Protocol;
using ZalvaZo.Common.Variables;

namespace ZalvaZo.Cloud.Tests
{
	// every class that sets PROJECTS_STORE_ROOT_DIRPATH or registers in DIContainer is in this collection, so that they run one at a time
	[Collection("Store")]
	public class ProjectTests : IDisposable
	{
		private string storeDirPath;
		private ProjectStore store;

		public ProjectTests()
		{
			storeDirPath = Sample.Copy();
			Environment.SetEnvironmentVariable("PROJECTS_STORE_ROOT_DIRPATH", storeDirPath);
			store = new ProjectStore(new EnvironmentVariableProvider());
		}

		public void Dispose()
		{
			Directory.Delete(storeDirPath, true);
		}

		private CloudProject Open()
		{
			return store.OpenProjectFromDirectory(Path.Combine("Acme", "Gym"));
		}

		[Fact]
		public void OpensSavesAndValidatesManifest()
		{
			CloudProject project = Open();
			string dirPath = Path.Combine(storeDirPath, "Acme", "Gym");
			Assert.Equal(dirPath, project.DirPath);
			Assert.Equal(7, project.ID);

			string foundDirPath;
			Assert.Equal("Gym", store.FindManifest(7, out foundDirPath).ProjectName);
			Assert.Equal(dirPath, foundDirPath);
			Assert.Null(store.FindManifest(8, out foundDirPath));

			project.Manifest.ExportDateFormat = "dd.MM.yyyy";
			store.SaveManifest(project.Manifest, dirPath);
			Assert.Equal("dd.MM.yyyy", Open().Manifest.ExportDateFormat);

			project.Manifest.Fields[1].Target = "Photo";
			store.SaveManifest(project.Manifest, dirPath);
			Assert.Contains("same target name: Photo", Assert.Throws<Exception>(() => Open()).Message);
		}

		[Fact]
		public void FindsCardFiles()
		{
			CloudProject project = Open();
			Assert.Equal(Path.Combine(project.DirPath, "front.cdp"), project.GetCardByID("standard").FilePath);
			Assert.Equal("guest", project.GetCardIDByCDPID("back"));
			Assert.Equal("front", project.GetCardTypeXml("standard").CDPID);
			Assert.Throws<Exception>(() => project.GetCardByID("vip"));
		}

		[Fact]
		public void LooksUpFields()
		{
			CloudProject project = Open();
			Assert.Equal("Member.Status", project.GetField("Member", "Status").Source);
			Assert.Equal(new Dictionary<string, string> { { "A", "Active" }, { "I", "Inactive" } }, project.GetColumnAllowedValues("Member", "Status"));
			Assert.Equal("Photo", project.GetTargetColumnName("Member.imageFileName"));
			Assert.False(project.HasColumn("Member", "Email"));
			Assert.Throws<Exception>(() => project.GetField("Member", "Email"));
		}

		[Fact]
		public void LooksUpReports()
		{
			CloudProject project = Open();
			Assert.Equal("Members", project.GetReportByName("members").Name);
			Assert.Throws<Exception>(() => project.GetReportByName("Cards"));
		}

		[Fact]
		public void MapsMemberToTargetFields()
		{
			CloudProject project = Open();
			var details = new PrintDetailsDTO { Member = new MemberDTO { imageFileName = "anna.jpg" } };
			Assert.Equal(new Dictionary<string, object> { { "Photo", "anna.jpg" } }, project.MapMember(details));

			project.Manifest.Fields = project.Manifest.Fields.Append(new ProjectFieldXml { Source = "Card.Number", Target = "Number" }).ToArray();
			Assert.Throws<Exception>(() => project.MapMember(details));
		}

		[Fact]
		public void CalculatesExpirationDate()
		{
			CloudProject project = Open();
			Assert.Equal(new DateTime(2027, 1, 31), project.CalcExpirationDate("standard", new DateTime(2026, 1, 31)));
			Assert.Equal(new DateTime(2027, 2, 28), project.CalcExpirationDate("guest", new DateTime(2026, 8, 31)));

			project.Manifest.ExpirationPeriod = "6 months";
			Assert.Contains("6 months", Assert.Throws<Exception>(() => project.CalcExpirationDate("guest", DateTime.Today)).Message);
		}

		[Fact]
		public void StoresMemberImage()
		{
			CloudProject project = Open();
			project.UpdateImage("standard", new MemberDTO { imageFileName = "anna.jpg" });
			Assert.False(Directory.Exists(project.ImagesDirPath));

			project.UpdateImage("standard", new MemberDTO { imageFileName = "anna.jpg", imageContent = new byte[] { 1, 2, 3 } });
			string imagePath = Path.Combine(project.DirPath, "images", "anna.jpg");
			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(imagePath));
			Assert.Equal(imagePath, project.ResolveImagePath("anna.jpg"));

			Assert.Throws<Exception>(() => project.UpdateImage("standard", new MemberDTO { imageFileName = "../manifest.xml", imageContent = new byte[] { 1 } }));
		}
	}
}

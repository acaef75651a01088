namespace ZalvaZo.Cloud.Protocol
{
	public class MemberDTO
	{
		public byte[] imageContent { get; set; }

		public string imageFileName { get; set; }
	}

	public class PrintDetailsDTO
	{
		public MemberDTO Member { get; set; }
	}
}

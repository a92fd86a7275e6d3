namespace com.soldanix.myHD.encoding
{
	using System;

	using log4net.Config;

	/// <summary>
	/// Starts the encoder and keeps it running until Enter is pressed or standard input ends.
	/// </summary>
	public class Program
	{
		public static void Main()
		{
			XmlConfigurator.Configure();

			using (IDisposable encoder = MyHDEncoder.GetInstance())
			{
				Console.ReadLine();
			}
		}
	}
}

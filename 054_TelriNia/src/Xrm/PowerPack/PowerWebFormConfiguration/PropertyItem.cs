namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
	using System;
	
	
	///
	/// <summary>Class for setup property data
	/// </summary>
	///
	public class PropertyItem
	{
		
		private Guid id;
		
		private string name;
		
		private string value;
		
		/// <summary>
		/// OValue holds the last value known to be stored, and it is compared with Value to decide
		/// whether a save is needed.
		/// </summary>
		private string oValue;
		
		///
		/// <summary>Setup record Id
		/// </summary>
		///
		public Guid Id
		{
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}
		
		///
		/// <summary>Setup record Name
		/// </summary>
		///
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}
		
		///
		/// <summary>Setup record Value
		/// </summary>
		///
		public string Value
		{
			get
			{
				return this.value;
			}
			set
			{
				this.value = value;
			}
		}
		
		///
		/// <summary>Setup record original Value, snapshot for each load
		/// </summary>
		///
		public string OValue
		{
			get
			{
				return this.oValue;
			}
			set
			{
				this.oValue = value;
			}
		}
	}
}

namespace SOLVEREN
{
	class PLUGIN_ID
	{
		 //  Product ID: is just a generalization of plugin ids and has similar meaning.
        //  E.g. ID_ESS is not a plugin id, but it is used to assing group of plugins to one product in main application (Control window).
		//  It has different values for different variants of the product.         
		
		public const uint ESHAREPOINT = 0x01004200;                                             // EShare Point Antivirus product id (ID_ESHAREPOINT)
    }
}

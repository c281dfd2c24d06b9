/*
 * Classes of road, with All (888) and Rail (999) set apart from 0–9.
 */
namespace LorroLio.DataAccess
{
	public enum RoadClassification
	{
		Unknown = 0,
		Motorway = 1,
		Highway = 2,
		Primary = 3,
		Secondary = 4,
		Tertiary = 5,
		Trunk = 6,
		Unclassified = 7,
		Residential = 8,
		Service = 9,
		All = 888,
		Rail = 999
	}
}

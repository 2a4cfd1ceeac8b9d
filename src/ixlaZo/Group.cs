/*
 * An observable list that also carries a name and a short name.
 */
namespace ixlaZo {
	public class Group<T> : ObservableList<T> {
		public Group(string name, string shortName) {
			this.Name = name;
			this.ShortName = shortName;
		}

		public string Name { get; }
		public string ShortName { get; }
	}
}

// The product's hidden key material is not in the tree; this stands in for it.
// The enum selects which key PropertyExport.GetValueProp returns.
namespace ValueProp
{
    public enum ValuePropositions
    {
        ValueProp1,
        ValueProp2
    }
}

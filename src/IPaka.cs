/*
 * Declares a contract of string-returning operations that take content, a name and an oldSave
 * string, in standard and JPK pairs, plus two setters.
 */
namespace Paka
{
    public interface IPaka
    {
        string DoModal(string exporty, string name, string oldSave);
        string Create(string exporty, string name, string oldSave);
        void SetTrybDomyslny(bool val);
        string GetUpoVal(string exporty, string name, string oldSave, string iddekl, string tagname);
        string DoModalJPK(string JPKContent, string JPKName, string OldSave, string SchemaPath);
        string CreateJPK(string JPKContent, string JPKName, string OldSave);
        string GetUpoValJPK(string JPKContent, string JPKName, string OldSave);
        void SetCel(string cel);
    }
}

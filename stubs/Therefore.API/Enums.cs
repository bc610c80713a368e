// Stand-in for the document server's API (TheAPI): the enums that the connectors pass.
namespace Therefore.API
{
    public enum TheClientType { CustomApplication }

    public enum ThePermissionType { AccessPermission, CategoryArchivePermission }

    public enum TheObjectType { Category, CaseDefinition }

    public enum TheGetObjectFlags { GetNoFolders }

    public enum TheCategoryFieldType { StringField, DateField, IntField, MoneyField, LogicalField, CustomField, TableField, LabelField, NumericCounter, TextCounter }

    public enum TheAutoAppendMode { Disabled, AppendToDocument }

    public enum TheFullTextContext { FTContextOff, FTContextOn }

    public enum TheKeywordKind { None, Single, Multiple }
}

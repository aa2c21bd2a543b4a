// ProviderFolderRole (the folder role a provider reports, EmailInboxService's delta sync) is MailFolderRole under
// another name: one enum for both.
global using ProviderFolderRole = DalroLia.Core.Email.MailFolderRole;

/*
 * Sets up change rules for the DOC, DOCX, PDF and XPS extension constants of SupportedFiles. Each
 * extension gets one rule for Created, one for Updated and one for Deleted changes, twelve in all,
 * and each rule has its own fixed Guid. All registration happens in the constructor, so an
 * instance is complete once it is built. TextSearchServer builds one on each connection and passes
 * it to the events handler.
 */
using Pilot.Connection.Rules;
using System;

namespace TextSearch.Server
{
    class TextSearchRulesManager : RulesManager
    {
        public TextSearchRulesManager()
        {
            // Every extension repeats the same Created, Updated, Deleted triple. To cover another
            // extension, add the same three calls, each with a Guid not used here.
            CreateRule(new Guid("5ED2CD08-E9E0-4361-B33C-F58787F595C0"), Ascon.Pilot.DataClasses.ChangeType.Created, SupportedFiles.DOC_FILE_EXTENSION);
            CreateRule(new Guid("3E527BF8-6589-4795-91B9-A6E7E5D574A6"), Ascon.Pilot.DataClasses.ChangeType.Updated, SupportedFiles.DOC_FILE_EXTENSION);
            CreateRule(new Guid("C0B13696-5D9C-4E52-ABCD-F15B660B91D6"), Ascon.Pilot.DataClasses.ChangeType.Deleted, SupportedFiles.DOC_FILE_EXTENSION);

            CreateRule(new Guid("310401E4-0838-4D7A-95B4-A6FBAC62D07B"), Ascon.Pilot.DataClasses.ChangeType.Created, SupportedFiles.DOCX_FILE_EXTENSION);
            CreateRule(new Guid("CFCBBF90-EC26-453D-A050-52C161440B0A"), Ascon.Pilot.DataClasses.ChangeType.Updated, SupportedFiles.DOCX_FILE_EXTENSION);
            CreateRule(new Guid("5717EC5F-D889-4370-87E4-BE0FE15CC64F"), Ascon.Pilot.DataClasses.ChangeType.Deleted, SupportedFiles.DOCX_FILE_EXTENSION);

            CreateRule(new Guid("4FF25189-4506-4693-B1F1-83DCAF02DD35"), Ascon.Pilot.DataClasses.ChangeType.Created, SupportedFiles.PDF_FILE_EXTENSION);
            CreateRule(new Guid("840E9AA1-4D13-4353-92CC-F7BB9D08820B"), Ascon.Pilot.DataClasses.ChangeType.Updated, SupportedFiles.PDF_FILE_EXTENSION);
            CreateRule(new Guid("8AB806AE-303E-4A2C-88E0-979DD0C4F8F4"), Ascon.Pilot.DataClasses.ChangeType.Deleted, SupportedFiles.PDF_FILE_EXTENSION);

            CreateRule(new Guid("ACB1C368-1F8F-4D5F-951B-1FFB089E1E0A"), Ascon.Pilot.DataClasses.ChangeType.Created, SupportedFiles.XPS_FILE_EXTENSION);
            CreateRule(new Guid("40EE2279-96EF-4DB8-B1FA-4E826050E6E8"), Ascon.Pilot.DataClasses.ChangeType.Updated, SupportedFiles.XPS_FILE_EXTENSION);
            CreateRule(new Guid("09D03AA3-0D20-4E45-8B1A-EB1EDE144158"), Ascon.Pilot.DataClasses.ChangeType.Deleted, SupportedFiles.XPS_FILE_EXTENSION);

        }
    }
}

/*
 * Reads and writes assessment data in a MySQL database: per-session summaries, the answers stored
 * in general_form, and a check that a session exists. Each public method builds its SQL, opens its
 * own MySqlConnection with the one connection string chosen at construction, and maps reader rows
 * onto models, so calls share no other state. Every value is bound through the Param helper, which
 * turns null into an empty string. Writes go through two runners: UpdateQueryWithBoolAsync catches
 * errors and returns false, while UpdateQueryAsync runs in a transaction and rethrows. The
 * GetSummaryByStep overloads send two statements at once and tell the result sets apart by column
 * name.
 */
using MBFHI.Data.Interfaces;
using MBFHI.Models;
using MBFHI.Models.ViewModels;
using MBFHI.Models.ViewModels.Records;
using MBFHI.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MySqlConnector;
using System.Text;

namespace MBFHI.Data.Repositories
{
    public class SummaryRepository : ISummaryRepository
    {
        /// <summary>
        /// Set once in the constructor and read by every method when it opens a connection.
        /// </summary>
        private readonly string _connectionString;
        public SummaryRepository(IOptions<ConnectionStrings> connectionStrings, IWebHostEnvironment env)
        {
            // The IsDevelopment flag is passed to GetConnectionString, and the string it returns
            // is used for every query; nothing here changes it later.
            _connectionString = connectionStrings.Value.GetConnectionString(env.IsDevelopment());
        }
        public async Task<List<SummaryModel>> GetSummariesAsync(string sessionCode)
        {
            // Selects every column, so the mapping below depends on the summary table's column
            // names, not on their order.
            var query = @"SELECT * FROM mbfhi.summary WHERE session_code = @sessionCode;";

            var summaries = new List<SummaryModel>();

            // Each call opens and closes its own connection, and the using block disposes it even
            // if a read throws.
            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new MySqlCommand(query, connection))
                {
                    // A null session code is sent as an empty string by Param, so it matches rows
                    // whose session_code is empty rather than no rows.
                    command.Parameters.Add(Param("@sessionCode", sessionCode));

                    var reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // One model per row, in whatever order the server returns them since the
                        // query has no ORDER BY; FormsSummaries and UpdatedAt are not filled here.
                        summaries.Add(new SummaryModel()
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Step = reader["step"].ToString(),
                            SummaryAns = Helpers.ToBoolean(reader["summary_ans"]),
                            Achievements = reader["achievements"].ToString(),
                            RequiredImprovements = reader["improvements_rqd"].ToString(),
                            RecommendImprovements = reader["improvements_reco"].ToString(),
                            SessionCode = reader["session_code"].ToString(),
                            Uploaded = Helpers.ToBoolean(reader["uploaded"]),                           
                            CreatedAt = Helpers.ToDateTime(reader["created_at"])
                        });
                    }

                    await reader.CloseAsync();
                }

                await connection.CloseAsync();
            }

            // An empty list, not null, when the session has no summaries.
            return summaries;
        }

        public async Task<SummaryModel> GetSummaryByStep(int step, string sessionCode)
        {
            // Two statements go in one command. The first takes answers whose key, up to its first
            // dot, equals the step: key "3.2.1" gives "3", which matches step 3 but not step 31.
            // The LEFT JOIN keeps answers that have no summary_questions row, and their question
            // and hint then read as empty strings. The second statement loads the stored summary
            // row for the same step.
            var query = "SELECT gf.id, gf.form_id, gf.ward_no, gf.question_no, gf.sub_question_no, gf.response,\n" +
            "gf.response_keypoint, gf.response_text, gf.respondent_no, gf.key, gf.respondent_no, gf.session_code,\n" +
            "sq.question, sq.hint\n" +
            "FROM mbfhi.general_form gf\n" +
            "LEFT JOIN mbfhi.summary_questions sq ON sq.key = gf.key\n" +
            "WHERE SUBSTRING_INDEX(gf.key,'.',1) = @step AND gf.session_code = @sessionCode\n" +
            "ORDER BY gf.key;\n" +
            "SELECT * FROM mbfhi.summary WHERE session_code = @sessionCode AND step = @step;";

            // Starts with an empty list so callers get a list even when no answers match.
            var summary = new SummaryModel();
            summary.FormsSummaries = new List<FormsSummary>();

            Console.WriteLine(query);

            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new MySqlCommand(query, connection))
                {
                    // The step is sent as text, to compare with the string that SUBSTRING_INDEX
                    // yields.
                    command.Parameters.Add(Param("@step", step.ToString()));
                    command.Parameters.Add(Param("@sessionCode", sessionCode));

                    var reader = await command.ExecuteReaderAsync();

                    // Both result sets are read, so a step with no form answers still gets its
                    // summary fields.
                    do
                    {
                        // Column 1 is form_id in the answer set and a different column in the
                        // summary set, so this name check decides how the rows of each result set
                        // are mapped.
                        var isForm = reader.GetName(1) == "form_id";

                        Console.WriteLine(isForm);

                        while (await reader.ReadAsync())
                        {
                            if (isForm)
                            {
                                summary.FormsSummaries.Add(new FormsSummary()
                                {
                                    Id = Helpers.ToInt(reader["id"]),
                                    FormId = reader["form_id"].ToString(),
                                    WardNo = reader["ward_no"].ToString(),
                                    QuestionNo = reader["question_no"].ToString(),
                                    SubQuestionNo = reader["sub_question_no"].ToString(),
                                    Response = reader["response"].ToString(),
                                    ResponseKeyPoint = reader["response_keypoint"].ToString(),
                                    ResponseText = reader["response_text"].ToString(),
                                    Key = reader["key"].ToString(),
                                    RespondentNo = Helpers.ToInt(reader["respondent_no"]),
                                    SessionCode = reader["session_code"].ToString(),
                                    Questions = reader["question"].ToString(),
                                    Hint = reader["hint"].ToString()
                                });
                            }
                            else
                            {
                                // Each summary row overwrites these fields, so with several rows
                                // for one step the last one read wins; with none, they keep their
                                // defaults.
                                summary.Id = Helpers.ToInt(reader["id"]);
                                summary.Step = reader["step"].ToString();
                                summary.SessionCode = reader["session_code"].ToString();
                                summary.SummaryAns = Helpers.ToBoolean(reader["summary_ans"]);
                                summary.Achievements = reader["achievements"].ToString();
                                summary.RequiredImprovements = reader["improvements_rqd"].ToString();
                                summary.RecommendImprovements = reader["improvements_reco"].ToString();
                                summary.Uploaded = Helpers.ToBoolean(reader["uploaded"]);
                                summary.CreatedAt = Helpers.ToDateTime(reader["created_at"]);
                                summary.UpdatedAt = Helpers.ToDateTime(reader["updated_at"]);
                                Console.WriteLine(summary.SessionCode + " water");
                            }
                           
                        }
                    }
                    // Moves to the summary result set. After the last set, NextResultAsync is
                    // false, which ends the outer loop.
                    while (await reader.NextResultAsync());

                    await reader.CloseAsync();
                }

                await connection.CloseAsync();

                // The model comes back with answers only, summary fields only, both, or neither,
                // depending on which result sets held rows.
                return summary;
            }
        }

        public async Task<SummaryModel> GetSummaryByStep(string step, string sessionCode)
        {
            // Unlike the int overload, the step is matched anywhere in the key: step "3" matches
            // "3.1" but also "13.2" and "1.3". The key is lowered both in the output and in the
            // join, so summary_questions keys are compared with the lower-case form of
            // general_form keys. The summary statement uses the same substring match on step.
            var query = $@"SELECT gf.id, gf.form_id, gf.ward_no, gf.question_no, gf.sub_question_no, gf.response, " +
            $"gf.response_keypoint, gf.response_text, gf.respondent_no, LOWER(gf.key) AS 'key', gf.respondent_no, gf.session_code, " +
            $"sq.question, sq.hint " +
            $"FROM mbfhi.general_form gf " +
            $"LEFT JOIN mbfhi.summary_questions sq ON sq.key = LOWER(gf.key) " +
            $"WHERE gf.key LIKE CONCAT('%', @step, '%') AND gf.session_code = @sessionCode " +
            $"ORDER BY gf.key; " +
            $"SELECT * FROM mbfhi.summary WHERE session_code = @sessionCode AND step LIKE CONCAT('%', @step, '%');";

            var summary = new SummaryModel()
            {
                FormsSummaries = new List<FormsSummary>()
            };


            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new MySqlCommand(query, connection))
                {
                    command.Parameters.Add(Param("@step", step));
                    command.Parameters.Add(Param("@sessionCode", sessionCode));

                    var reader = await command.ExecuteReaderAsync();

                    // Same rule as the int overload: both result sets are read, and they are
                    // told apart by column name.
                    do
                    {
                        // Same column-name test as the int overload; the summary set's second
                        // column is not form_id, so its rows go to the else branch.
                        var isForm = reader.GetName(1) == "form_id";

                        while (await reader.ReadAsync())
                        {
                            if (isForm)
                            {
                                summary.FormsSummaries.Add(new FormsSummary()
                                {
                                    Id = Helpers.ToInt(reader["id"]),
                                    FormId = reader["form_id"].ToString(),
                                    WardNo = reader["ward_no"].ToString(),
                                    QuestionNo = reader["question_no"].ToString(),
                                    SubQuestionNo = reader["sub_question_no"].ToString(),
                                    Response = reader["response"].ToString(),
                                    ResponseKeyPoint = reader["response_keypoint"].ToString(),
                                    ResponseText = reader["response_text"].ToString(),
                                    Key = reader["key"].ToString(),
                                    RespondentNo = Helpers.ToInt(reader["respondent_no"]),
                                    SessionCode = reader["session_code"].ToString(),
                                    Questions = reader["question"].ToString(),
                                    Hint = reader["hint"].ToString()
                                });
                            }
                            else
                            {
                                // When the substring match finds several summary rows, each
                                // overwrites the one before, and the caller sees the last row
                                // read.
                                summary.Id = Helpers.ToInt(reader["id"]);
                                summary.Step = reader["step"].ToString();
                                summary.SessionCode = reader["session_code"].ToString();
                                summary.SummaryAns = Helpers.ToBoolean(reader["summary_ans"]);
                                summary.Achievements = reader["achievements"].ToString();
                                summary.RequiredImprovements = reader["improvements_rqd"].ToString();
                                summary.RecommendImprovements = reader["improvements_reco"].ToString();
                                summary.Uploaded = Helpers.ToBoolean(reader["uploaded"]);
                                summary.CreatedAt = Helpers.ToDateTime(reader["created_at"]);
                                summary.UpdatedAt = Helpers.ToDateTime(reader["updated_at"]);
                            }                           
                        }
                    }
                    while (await reader.NextResultAsync());

                    await reader.CloseAsync();
                }

                await connection.CloseAsync();
            }

            return summary;
        }

        public async Task<List<FinalSummaryViewModel>> GetFinalSummary(string session)
        {
            // One row per summary of the session. The two LEFT JOINs keep a summary even when no
            // session or facility matches; the facility name then comes back as NULL and is mapped
            // to an empty string.
            var query = $@"SELECT s.step, s.summary_ans, f.name, s.achievements, s.improvements_rqd, improvements_reco " +
            $"FROM mbfhi.summary s " +
            $"LEFT JOIN mbfhi.assessment_session sa ON sa.session_id = s.session_code " +
            $"LEFT JOIN mbfhi.facility f on sa.facility_id = f.id " +
            $"WHERE s.session_code = @session;";

            var summaries = new List<FinalSummaryViewModel>();

            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new MySqlCommand(query, connection))
                {
                    command.Parameters.Add(Param("@session", session));

                    var reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Each joined row becomes one view model; if several assessment_session
                        // rows share this session id, a summary appears once for each such row.
                        summaries.Add(new FinalSummaryViewModel()
                        {
                            Step = reader["step"].ToString(),
                            SummaryAns = Helpers.ToBoolean(reader["summary_ans"]),
                            Facility = reader["name"].ToString(),
                            Achievements = reader["achievements"].ToString(),
                            ImprovementsRequired = reader["improvements_rqd"].ToString(),
                            ImprovementsRecommended = reader["improvements_reco"].ToString()
                        });
                    }

                    await reader.CloseAsync();
                }

                await connection.CloseAsync();
            }

            return summaries;
        }

        public async Task<List<GeneralForm>> GetFormsBySession(string sessionCode)
        {
            // DISTINCT applies to the whole selected row, not only to form_id despite the
            // parentheses, so one form filled in by two assessors gives two rows. A missing user
            // makes CONCAT return NULL, which is read as an empty assessor.
            var query = "SELECT DISTINCT(gf.form_id) as form_id, gf.session_code, " +
            "CONCAT(u.fname,' ',u.lname) as assessor FROM mbfhi.general_form gf " +
            "LEFT JOIN mbfhi.users u ON u.id = gf.assessor_id " +
            "WHERE session_code = @sessionCode;";

            var generalForms = new List<GeneralForm>();

            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new MySqlCommand(query, connection))
                {
                    command.Parameters.Add(Param("@sessionCode", sessionCode));

                    var reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Only these three fields are set; the rest of each GeneralForm keeps its
                        // defaults.
                        generalForms.Add(new GeneralForm()
                        {
                            FormId = reader["form_id"].ToString(),
                            SessionCode = reader["session_code"].ToString(),
                            Assessor = reader["assessor"].ToString()
                        });
                    }

                    await reader.CloseAsync();
                }

                await connection.CloseAsync();
            }

            return generalForms;

        }

        public async Task<List<GeneralForm>> GetAnswersBySession(string sessionCode)
        {
            // All answers of the session with the assessor's full name joined in; there is no
            // ORDER BY, so row order is up to the server.
            var query = $@"SELECT gf.id, gf.form_id, gf.assessor_id, gf.ward_no, gf.question_no, gf.sub_question_no, " +
            $"gf.response, gf.response_keypoint, gf.response_text, gf.key, gf.respondent_no, " +
            $"gf.session_code, CONCAT(u.fname, ' ', u.lname) as assessor, gf.uploaded, " +
            $"gf.created_at, gf.updated_at FROM mbfhi.general_form gf " +
            $"LEFT JOIN mbfhi.users u ON u.id = gf.assessor_id " +
            $"WHERE session_code = @sessionCode; ";

            var generalForms = new List<GeneralForm>();

            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new MySqlCommand(query, connection))
                {
                    command.Parameters.Add(Param("@sessionCode", sessionCode));

                    var reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Id, AssessorId and RespondentNo go through Helpers.ToInt, the dates
                        // through Helpers.ToDateTime, and every other column is read as text.
                        generalForms.Add(new GeneralForm()
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            FormId = reader["form_id"].ToString(),
                            AssessorId = Helpers.ToInt(reader["assessor_id"]),
                            WardNo = reader["ward_no"].ToString(),
                            QuestionNo = reader["question_no"].ToString(),
                            SubQuestionNo = reader["sub_question_no"].ToString(),
                            Response = reader["response"].ToString(),
                            ResponseKeyPoint = reader["response_keypoint"].ToString(),
                            ResponseText = reader["response_text"].ToString(),
                            Key = reader["key"].ToString(),
                            RespondentNo = Helpers.ToInt(reader["respondent_no"]),
                            SessionCode = reader["session_code"].ToString(),
                            Assessor = reader["assessor"].ToString(),
                            CreatedAt = Helpers.ToDateTime(reader["created_at"]),
                            UpdatedAt = Helpers.ToDateTime(reader["updated_at"])
                        });
                    }

                    await reader.CloseAsync();
                }

                await connection.CloseAsync();
            }

            return generalForms;
        }

        public async Task<bool> CheckSession(string session)
        {
            // Any number of matching rows counts as present; the loop below only counts them.
            var query = "SELECT * FROM mbfhi.assessment_session WHERE session_id = @session";

            var ctr = 0;
            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new MySqlCommand(query, connection))
                {
                    command.Parameters.Add(Param("@session", session));

                    var reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        ctr++;
                    }

                    await reader.CloseAsync();
                }

                await connection.CloseAsync();
            }

            // True for one or more rows, false for none.
            return ctr > 0;
        }

        public async Task<bool> SaveFormsAsync(List<GeneralForm> forms)
        {
            // Builds one multi-row INSERT with a tuple per form. The values are positional, so
            // their count and order must match the general_form columns: 15 values, with id sent
            // as 0 and uploaded as 0.
            var query = "INSERT INTO mbfhi.general_form VALUES\n ";
            var parameters = new List<MySqlParameter>();
            // The index suffixes every parameter name so tuples do not share names: the first form
            // uses @formId0, the second @formId1.
            var i = 0;

            foreach (var f in forms)
            {
                // This changes the caller's objects, not only what is inserted.
                f.UpdatedAt = f.CreatedAt;
                // An empty or null response is written as the literal NULL with no parameter, so
                // it is stored as SQL NULL instead of the empty string Param would send.
                var response = string.IsNullOrEmpty(f.Response) ? "NULL" : $"@response{i}";

                query += $"(0,@formId{i},@assessorId{i}," +
                $"@wardNo{i},@questionNo{i},@subQuestionNo{i},{response}," +
                $"@responseKeyPoint{i},@responseText{i}," +
                $"@key{i},@respondentNo{i},@sessionCode{i}," +
                $"0,@createdAt{i}, @updatedAt{i}),";

                parameters.Add(Param($"@formId{i}", f.FormId));
                parameters.Add(Param($"@assessorId{i}", f.AssessorId));
                parameters.Add(Param($"@wardNo{i}", f.WardNo));
                parameters.Add(Param($"@questionNo{i}", f.QuestionNo));
                parameters.Add(Param($"@subQuestionNo{i}", f.SubQuestionNo));
                // Matches the choice above: the parameter is added only when the tuple refers to
                // it.
                if (!string.IsNullOrEmpty(f.Response))
                {
                    parameters.Add(Param($"@response{i}", f.Response));
                }
                parameters.Add(Param($"@responseKeyPoint{i}", f.ResponseKeyPoint));
                parameters.Add(Param($"@responseText{i}", f.ResponseText));
                parameters.Add(Param($"@key{i}", f.Key));
                parameters.Add(Param($"@respondentNo{i}", f.RespondentNo));
                parameters.Add(Param($"@sessionCode{i}", f.SessionCode));
                parameters.Add(Param($"@createdAt{i}", f.DbCreatedAt));
                parameters.Add(Param($"@updatedAt{i}", f.DbUpdatedAt));
                i++;
            }


            // The query ends with a comma after the last tuple, and the whole string goes through
            // Helpers.RemoveLastChar before it runs. Errors are caught inside
            // UpdateQueryWithBoolAsync, so a failure shows only as false.
            return await UpdateQueryWithBoolAsync(Helpers.RemoveLastChar(query), parameters);
        }

        public async Task<bool> UpdateFormAsync(GeneralForm form)
        {
            // Only the response changes; the id is an int written into the SQL, and a null
            // response is stored as an empty string by Param.
            var query = $"UPDATE mbfhi.general_form " +
            $"SET response = @response " +
            $"WHERE id = {form.Id};";

            return await UpdateQueryWithBoolAsync(query, new List<MySqlParameter> { Param("@response", form.Response) });
        }

        /// <summary>
        /// Each tuple has ten positional values matching the summary table's column order, and
        /// uploaded is always stored as '1'.
        /// </summary>
        public async Task<bool> SaveSummariesAsync(List<SummaryModel> summaries)
        {
            // Like SaveFormsAsync, one INSERT with a tuple per summary and parameter names
            // numbered by i.
            var query = "INSERT INTO mbfhi.summary VALUES ";
            var parameters = new List<MySqlParameter>();
            var i = 0;

            foreach (var summary in summaries)
            {
                query += $"(0,@step{i},@summaryAns{i}," +
                $"@achievements{i},@requiredImprovements{i},@recommendImprovements{i}," +
                $"@sessionCode{i},'1'," +
                $"@createdAt{i},@updatedAt{i}),";

                parameters.Add(Param($"@step{i}", summary.Step));
                // SummaryAns is bound as a parameter here, while SaveSummary writes it as a quoted
                // literal from Helpers.ToTinyInt.
                parameters.Add(Param($"@summaryAns{i}", summary.SummaryAns));
                parameters.Add(Param($"@achievements{i}", summary.Achievements));
                parameters.Add(Param($"@requiredImprovements{i}", summary.RequiredImprovements));
                parameters.Add(Param($"@recommendImprovements{i}", summary.RecommendImprovements));
                parameters.Add(Param($"@sessionCode{i}", summary.SessionCode));
                parameters.Add(Param($"@createdAt{i}", summary.CreatedAt));
                parameters.Add(Param($"@updatedAt{i}", summary.UpdatedAt));
                i++;
            }

            // False when the insert fails, as it does for an empty list.
            return await UpdateQueryWithBoolAsync(Helpers.RemoveLastChar(query), parameters);
        }

        public async Task SaveSummary(SummaryViewModel model)
        {
            // Builds one batch: a summary statement first, then one UPDATE per answer, all sent as
            // a single command.
            var query = new StringBuilder();
            // These five parameters are always added; the update branch below uses only three of
            // them, while @sessionCode and @step serve the insert branch.
            var parameters = new List<MySqlParameter>
            {
                Param("@sessionCode", model.SessionCode),
                Param("@step", model.Step),
                Param("@achievements", model.Achievements),
                Param("@improvementsRequired", model.ImprovementsRequired),
                Param("@improvementsRecommended", model.ImprovementsRecommended)
            };

            // A nonzero Id means the summary row exists and is updated by id; zero means a new row
            // may be inserted.
            if (model.Id != 0)
            {
                query.AppendLine($"UPDATE mbfhi.summary SET ");
                
                // The answer goes in as a quoted literal from Helpers.ToTinyInt rather than as a
                // parameter.
                query.AppendLine($"summary_ans = '{Helpers.ToTinyInt(model.SummaryAnswer)}', ");
                query.AppendLine($"achievements = @achievements, ");
                query.AppendLine($"improvements_rqd = @improvementsRequired, ");
                query.AppendLine($"improvements_reco = @improvementsRecommended ");               
                query.AppendLine($"WHERE id = {model.Id};");
                
            }
            else
            {
                // Insert-if-absent: the inner SELECT yields the new row only when no summary
                // exists for this session code and step, so a second save with Id 0 for the same
                // pair inserts nothing and leaves the stored row unchanged. Columns not listed
                // take their table defaults.
                query.AppendLine($"INSERT INTO mbfhi.summary (session_code, step, summary_ans, achievements, improvements_rqd, improvements_reco, uploaded) ");
                query.AppendLine($"SELECT * FROM (SELECT @sessionCode as session_code, @step as step, '{Helpers.ToTinyInt(model.SummaryAnswer)}' as summary_ans, @achievements as achievements, ");
                query.AppendLine($"@improvementsRequired as improvements_rqd, @improvementsRecommended as improvements_reco, 1 as uploaded) AS tmp ");
                query.AppendLine($"WHERE NOT EXISTS ( ");
                query.AppendLine($"SELECT * FROM mbfhi.summary WHERE session_code = @sessionCode AND step = @step ");
                query.AppendLine($") LIMIT 1;");                   
            }

            // Numbers the per-answer parameters so each UPDATE in the batch has its own names.
            var i = 0;

            foreach (var form in model.GeneralForm)
            {
                query.AppendLine($"UPDATE mbfhi.general_form ");

                // A non-empty Response updates only response; otherwise response_keypoint gets the
                // joined key points, so one of the two is always set and the SET clause is never
                // empty.
                if (!String.IsNullOrEmpty(form.Response))
                {
                    query.AppendLine($"SET response = @response{i} ");
                    parameters.Add(Param($"@response{i}", form.Response));
                }
                else
                {
                    query.AppendLine($"SET response_keypoint = @responseKeyPoint{i} ");
                    parameters.Add(Param($"@responseKeyPoint{i}", form.ResponseKeyPointConcat()));
                }

                // The optional response_text assignments start with a comma because a SET
                // assignment always comes before them.
                if (form.ResponseTextArr != null)
                {
                    query.AppendLine($",response_text = @responseTextConcat{i} ");
                    parameters.Add(Param($"@responseTextConcat{i}", form.ResponseTextConcat()));
                }

                if (!String.IsNullOrEmpty(form.ResponseText))
                {
                    query.AppendLine($",response_text = @responseText{i} ");
                    parameters.Add(Param($"@responseText{i}", form.ResponseText));
                }

                // Rows are picked by id, written as an int into the SQL.
                query.AppendLine($"WHERE id = {form.Id};");
                i++;
            }

            // The batch runs in one transaction: a failing statement undoes the others, and the
            // error reaches the caller.
            await UpdateQueryAsync(query.ToString(), parameters);
        }

        /// <summary>
        /// Every value in this class is bound through here; null becomes an empty string, so a null
        /// field is stored as '' and a null filter matches '' rather than SQL NULL.
        /// </summary>
        private static MySqlParameter Param(string name, object value)
        {
            return new MySqlParameter(name, value ?? string.Empty);
        }

        /// <summary>
        /// Runs a non-query in a transaction. On an exception it writes the message and the inner
        /// message to the console, rolls back and rethrows.
        /// </summary>
        private async Task UpdateQueryAsync(string query, List<MySqlParameter> parameters)
        {
            using (var connection = new MySqlConnection(_connectionString))
            {
                // Opens synchronously, unlike the other methods.
                connection.Open();

                // The transaction spans the whole batch, which may hold several statements, so
                // they commit together or not at all.
                using (var transaction = await connection.BeginTransactionAsync())
                using (var command = new MySqlCommand(query, connection, transaction))
                {
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(parameter);
                    }

                    try
                    {
                        await command.ExecuteNonQueryAsync();
                        // Commit runs only after every statement has run; if the command throws,
                        // commit is skipped.
                        await transaction.CommitAsync();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);

                        if (e.InnerException != null)
                        {
                            Console.WriteLine(e.InnerException.Message);
                        }

                        throw;
                    }
                }

                // Reached only on success; after a rethrow the using block still disposes the
                // connection.
                connection.Close();
            }
        }

        /// <summary>
        /// Runs a non-query without a transaction and reports success as a bool. Any exception is
        /// written to the console and not rethrown, so callers see only false and never the cause.
        /// </summary>
        private async Task<bool> UpdateQueryWithBoolAsync(string query, List<MySqlParameter> parameters)
        {
            var result = false;
            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new MySqlCommand(query, connection))
                {
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(parameter);
                    }

                    try
                    {
                        // The count of affected rows is ignored, so an UPDATE that matches no id
                        // still returns true.
                        await command.ExecuteNonQueryAsync();
                        result = true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);

                        if (e.InnerException != null)
                        {
                            Console.WriteLine(e.InnerException.Message);
                        }

                        result = false;
                    }
                }

                await connection.CloseAsync();
            }

            return result;
        }
    }
}

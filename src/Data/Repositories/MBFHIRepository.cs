/*
 * Stores and reads MBFHI data in a MySQL database: users, assessment sessions with their
 * general-form answers, facilities, response options, summary questions and the online URL kept in
 * the mode table. Every public method builds one SQL text, opens its own MySqlConnection from the
 * connection string chosen at construction, runs the command and then closes or disposes the
 * connection, so no connection or reader is shared between calls. Read methods map each row into a
 * model through the Helpers converters, and write methods with no result go through
 * UpdateQueryAsync. String values travel as MySqlParameter objects, while numeric ids, dates and
 * flags are formatted into the SQL text. Methods that run several statements wrap them in BEGIN
 * and COMMIT inside a single command.
 */
using MBFHI.Data.Interfaces;
using MySqlConnector;
using System;
using System.Text;
using System.Collections.Generic;
using MBFHI.Models;
using MBFHI.Models.ViewModels;
using MBFHI.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Threading.Tasks;
using System.Linq;

namespace MBFHI.Data.Repositories
{
    /// <summary>
    /// Implements IMBFHIRepository with raw SQL against tables in the mbfhi schema. Several INSERT
    /// and REPLACE statements use positional VALUES lists, so their tuples must keep the exact
    /// column order of the tables.
    /// </summary>
    public class MBFHIRepository : IMBFHIRepository
    {
        /// <summary>
        /// Resolved once in the constructor and read by every method. Because each call opens a
        /// fresh connection from it, the repository keeps no other state between calls.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Passes whether the host runs in the Development environment to
        /// ConnectionStrings.GetConnectionString, which decides which string to use. The choice
        /// stays fixed for the life of this instance.
        /// </summary>
        public MBFHIRepository(IOptions<ConnectionStrings> connectionString, IWebHostEnvironment environment)
        {
            _connectionString = connectionString.Value.GetConnectionString(environment.IsDevelopment());
        }

        #region Users

        /// <summary>
        /// Returns all users when q is null or empty. Otherwise it returns only users whose first,
        /// middle and last names, joined without separators, contain q. For fname "Ana", mname "B"
        /// and lname "Cruz" the joined value is "AnaBCruz", so q "aBCr" matches.
        /// </summary>
        public async Task<List<MBFHIUsers>> GetUsersAsync(string q)
        {
            StringBuilder query = new StringBuilder();

            query.Append("SELECT * FROM mbfhi.users ");
            // This check and the one before @q is added must stay the same, since the text refers
            // to @q only when the WHERE clause is appended. In MySQL, CONCAT yields NULL when any
            // part is NULL, so a row with a NULL name part never matches a filter.
            if (!string.IsNullOrEmpty(q))
                query.Append("WHERE CONCAT(fname,mname,lname) LIKE CONCAT('%', @q, '%')");

            var users = new List<MBFHIUsers>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query.ToString(), connection))
                {
                    if (!string.IsNullOrEmpty(q))
                        command.Parameters.AddWithValue("@q", q);

                    // Rows are mapped in reader order and the query has no ORDER BY, so the list
                    // follows whatever order the server returns.
                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Password is copied as stored in the table, so the returned objects carry
                        // the stored password value.
                        users.Add(new MBFHIUsers
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Level = Helpers.ToInt(reader["level"]),
                            Username = reader["username"].ToString(),
                            Password = reader["password"].ToString(),
                            Fname = reader["fname"].ToString(),
                            Mname = reader["mname"].ToString(),
                            Lname = reader["lname"].ToString(),
                            ContactNo = reader["contact_no"].ToString(),
                            Email = reader["email"].ToString(),
                            Designation = reader["designation"].ToString(),
                            LastLogin = Helpers.ToDateTime(reader["last_login"]),
                            CreatedAt = Helpers.ToDateTime(reader["created_at"]),
                            UpdatedAt = Helpers.ToDateTime(reader["updated_at"])
                        });
                    }
                    await reader.CloseAsync();
                }
                await connection.CloseAsync();
            }

            return users;
        }

        /// <summary>
        /// Looks up one user by exact username and returns null when no row matches. A null
        /// username is sent as an empty string, so it matches only a user stored with an empty
        /// username.
        /// </summary>
        public async Task<MBFHIUsers> GetUserAsync(string username)
        {
            StringBuilder query = new StringBuilder();
            query.Append("SELECT * FROM mbfhi.users WHERE username = @username LIMIT 1");

            MBFHIUsers user = null;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query.ToString(), connection))
                {
                    command.Parameters.AddWithValue("@username", username ?? "");

                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    // With LIMIT 1 this loop runs at most once, so the object built here is the
                    // result.
                    while (await reader.ReadAsync())
                    {
                        user = new MBFHIUsers
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Level = Helpers.ToInt(reader["level"]),
                            Username = reader["username"].ToString(),
                            Password = reader["password"].ToString(),
                            Fname = reader["fname"].ToString(),
                            Mname = reader["mname"].ToString(),
                            Lname = reader["lname"].ToString(),
                            ContactNo = reader["contact_no"].ToString(),
                            Email = reader["email"].ToString(),
                            Designation = reader["designation"].ToString(),
                            LastLogin = Helpers.ToDateTime(reader["last_login"]),
                            CreatedAt = Helpers.ToDateTime(reader["created_at"]),
                            UpdatedAt = Helpers.ToDateTime(reader["updated_at"])
                        };
                    }
                    await reader.CloseAsync();
                }
                await connection.CloseAsync();
            }

            return user;
        }

        /// <summary>
        /// Loads the user with this id into the edit model. The id is formatted into the text as a
        /// quoted literal, and the method returns null when no such row exists.
        /// </summary>
        public async Task<UpdateUserModel> GetUserAsync(int id)
        {
            string query = $"SELECT * FROM mbfhi.users WHERE id = '{id}' LIMIT 1";

            UpdateUserModel user = null;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Password and ConfirmPassword are set to empty strings rather than read,
                        // so the stored password never reaches the edit model. UpdateUserAsync
                        // leaves the password column alone when Password stays empty.
                        user = new UpdateUserModel
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Level = Helpers.ToInt(reader["level"]),
                            Username = reader["username"].ToString(),
                            Password = "",
                            ConfirmPassword = "",
                            Fname = reader["fname"].ToString(),
                            Mname = reader["mname"].ToString(),
                            Lname = reader["lname"].ToString(),
                            ContactNo = reader["contact_no"].ToString(),
                            Email = reader["email"].ToString(),
                            Designation = reader["designation"].ToString(),
                            LastLogin = Helpers.ToDateTime(reader["last_login"]),
                            CreatedAt = Helpers.ToDateTime(reader["created_at"]),
                            UpdatedAt = Helpers.ToDateTime(reader["updated_at"])
                        };
                    }
                    await reader.CloseAsync();
                }
                await connection.CloseAsync();
            }

            return user;
        }

        /// <summary>
        /// Deletes the user row through UpdateQueryAsync. Deleting an id that has no row raises no
        /// error and changes nothing.
        /// </summary>
        public async Task DeleteUserAsync(int id)
        {
            string q = $"DELETE FROM mbfhi.users WHERE id = '{id}';";
            await UpdateQueryAsync(q);
        }

        /// <summary>
        /// Overwrites the stored password of user id with the value as given, turning null into an
        /// empty string. This statement sets no other column, updated_at included.
        /// </summary>
        public async Task ChangePasswordAsync(int id, string password)
        {
            string q = $"UPDATE mbfhi.users SET password = @password WHERE id = '{id}';";
            await UpdateQueryAsync(q, new MySqlParameter("@password", password ?? ""));
        }

        /// <summary>
        /// Stamps last_login with DateTime.Now, the local time of the machine running this code,
        /// formatted by Helpers.DatabaseTime. The result is true whenever the update runs without
        /// throwing, whether or not the id matched a row.
        /// </summary>
        public async Task<bool> UpdateUserLoginAsync(int id)
        {
            var query = $"UPDATE mbfhi.users SET last_login = '{Helpers.DatabaseTime(DateTime.Now)}' WHERE id = {id}";
            await UpdateQueryAsync(query);

            return true;
        }

        /// <summary>
        /// Reports whether at least one users row has exactly this username. A null username is
        /// searched as an empty string.
        /// </summary>
        public async Task<bool> UsernameExists(string username)
        {
            string query = "SELECT * FROM mbfhi.users WHERE username = @username";
            int ctr = 0;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@username", username ?? "");

                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    // Each matching row is read only to be counted, so ctr ends as the number of
                    // users sharing the name.
                    while (await reader.ReadAsync())
                    {
                        ctr++;
                    }
                }
                await connection.CloseAsync();
            }

            return ctr > 0;
        }

        /// <summary>
        /// Inserts many users in one multi-row statement and returns the count the server reports
        /// as affected. INSERT IGNORE skips rows whose keys already exist, so the count covers only
        /// rows actually added. Every tuple comes from the loop, so the list must hold at least one
        /// user for the VALUES list to contain anything.
        /// </summary>
        public async Task<int> SaveUsersAsync(List<MBFHIUsers> users)
        {
            var query = "INSERT IGNORE INTO mbfhi.users VALUES ";
            var parameters = new List<MySqlParameter>();
            int i = 0;

            foreach (var x in users)
            {
                // Id, Level and the three timestamps from the DB helpers are written into the
                // text. The eight text columns use parameters suffixed with the row index, so the
                // second user's username becomes @username1.
                query += $"('{x.Id}','{x.Level}',@username{i}," +
                    $"@password{i},@fname{i},@mname{i}," +
                    $"@lname{i},@contactNo{i},@email{i}," +
                    $"@designation{i},'{x.DBLastLogin()}','{x.DBCreatedAt()}'," +
                    $"'{x.DBUpdatedAt()}'),";

                parameters.Add(new MySqlParameter($"@username{i}", x.Username ?? ""));
                parameters.Add(new MySqlParameter($"@password{i}", x.Password ?? ""));
                parameters.Add(new MySqlParameter($"@fname{i}", x.Fname ?? ""));
                parameters.Add(new MySqlParameter($"@mname{i}", x.Mname ?? ""));
                parameters.Add(new MySqlParameter($"@lname{i}", x.Lname ?? ""));
                parameters.Add(new MySqlParameter($"@contactNo{i}", x.ContactNo ?? ""));
                parameters.Add(new MySqlParameter($"@email{i}", x.Email ?? ""));
                parameters.Add(new MySqlParameter($"@designation{i}", x.Designation ?? ""));
                // The index keeps parameter names distinct across tuples. All eight parameters of
                // a row must use the same i as its tuple.
                i++;
            }

            int ctr = 0;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                // The text ends with a comma after the last tuple, and Helpers.RemoveLastChar
                // strips it before the command runs.
                using (MySqlCommand command = new MySqlCommand(Helpers.RemoveLastChar(query), connection))
                {
                    command.Parameters.AddRange(parameters.ToArray());
                    ctr = await command.ExecuteNonQueryAsync();
                }
                await connection.CloseAsync();
            }

            return ctr;
        }

        /// <summary>
        /// Writes one user with REPLACE. In MySQL this deletes any row holding the same primary or
        /// unique key and inserts the new one, so an existing user with this Id is fully
        /// overwritten, timestamps included. Returns true once the statement has run; errors
        /// propagate from UpdateQueryAsync.
        /// </summary>
        public async Task<bool> SaveUserAsync(MBFHIUsers user)
        {
            var query = $"REPLACE INTO mbfhi.users VALUES " +
                $"('{user.Id}','{user.Level}',@username," +
                $"@password,@fname,@mname," +
                $"@lname,@contactNo,@email," +
                $"@designation,'{user.DBLastLogin()}','{user.DBCreatedAt()}'," +
                $"'{user.DBUpdatedAt()}')";

            await UpdateQueryAsync(query,
                new MySqlParameter("@username", user.Username ?? ""),
                new MySqlParameter("@password", user.Password ?? ""),
                new MySqlParameter("@fname", user.Fname ?? ""),
                new MySqlParameter("@mname", user.Mname ?? ""),
                new MySqlParameter("@lname", user.Lname ?? ""),
                new MySqlParameter("@contactNo", user.ContactNo ?? ""),
                new MySqlParameter("@email", user.Email ?? ""),
                new MySqlParameter("@designation", user.Designation ?? ""));
            return true;
        }

        /// <summary>
        /// Sets UpdatedAt on the caller's object before building the text, so the object and the
        /// row end up with the same time. A null or empty Password leaves the stored password
        /// untouched, because the password assignment is then left out of the SET list.
        /// </summary>
        public async Task<bool> UpdateUserAsync(MBFHIUsers user)
        {
            user.UpdatedAt = DateTime.Now;
            var query = $"UPDATE mbfhi.users SET level = '{user.Level}'," +
                $"username = @username, " +
                (!string.IsNullOrEmpty(user.Password) ? "password = @password," : "") +
                $"fname = @fname, mname = @mname," +
                $"lname = @lname, contact_no = @contactNo," +
                $"email = @email, designation = @designation," +
                $"updated_at = '{user.DBUpdatedAt()}' WHERE id = {user.Id}";

            // @password is passed in both cases but has an effect only when the SET list above
            // includes it. The user is matched by Id, which is formatted into the text.
            await UpdateQueryAsync(query,
                new MySqlParameter("@username", user.Username ?? ""),
                new MySqlParameter("@password", user.Password ?? ""),
                new MySqlParameter("@fname", user.Fname ?? ""),
                new MySqlParameter("@mname", user.Mname ?? ""),
                new MySqlParameter("@lname", user.Lname ?? ""),
                new MySqlParameter("@contactNo", user.ContactNo ?? ""),
                new MySqlParameter("@email", user.Email ?? ""),
                new MySqlParameter("@designation", user.Designation ?? ""));
            return true;
        }

        #endregion

        #region Assessments

        /// <summary>
        /// Inserts only the session row, with the seven positional values that SaveAssessmentAsync
        /// writes. A database error yields false instead of an exception.
        /// </summary>
        public async Task<bool> SaveAssessmentV2(AssessmentSession session)
        {
            // The id value '0' lets MySQL assign a new key when the id column is AUTO_INCREMENT.
            // The session's DbCreatedAt fills both of the last two positions, so a new row starts
            // with equal times there. INSERT IGNORE turns a duplicate key into a skipped row, so
            // saving an existing session again still returns true.
            string query = $"INSERT IGNORE INTO mbfhi.assessment_session VALUES " +
                $"('0','{session.AssessmentNo}','{session.FacilityId}',@sessionId," +
                $"'{session.DbUploaded}','{session.DbCreatedAt}', '{session.DbCreatedAt}')";

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@sessionId", session.SessionId ?? "");

                    // Only failures of this execute call are caught. Errors from OpenAsync sit
                    // outside the try and propagate to the caller.
                    try
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    catch (MySqlException ex)
                    {
                        return false;
                    }
                }
                await connection.CloseAsync();
            }

            return true;
        }

        public async Task<bool> SaveAssessmentAsync(AssessmentSession session)
        {
            // Statements are separated by semicolons and newlines so that a single command carries
            // the whole batch.
            string query = "BEGIN;\n";
            // @sessionId is added once and is referenced by the session tuple and by every form
            // tuple.
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@sessionId", session.SessionId ?? "")
            };

            query += $"INSERT IGNORE INTO mbfhi.assessment_session VALUES " +
                $"('0','{session.AssessmentNo}','{session.FacilityId}',@sessionId," +
                $"'{session.DbUploaded}','{session.DbCreatedAt}', '{session.DbCreatedAt}');\n";

            // With no forms, the text holds only the session insert between BEGIN and COMMIT, so a
            // session can be saved on its own.
            if (session.Forms != null && session.Forms.Count() > 0)
            {
                query += "REPLACE INTO mbfhi.general_form VALUES ";
                int i = 0;

                foreach (GeneralForm form in session.Forms)
                {
                    // Changes the caller's form objects: a form whose CreatedAt is unset gets the
                    // current time, and UpdatedAt is made equal to CreatedAt in every case.
                    form.CreatedAt = form.CreatedAt == default ? DateTime.Now : form.CreatedAt;
                    form.UpdatedAt = form.CreatedAt;

                    // Form ids are written into the text, so REPLACE overwrites any existing
                    // general_form row with the same key. The last three positions take the
                    // session's upload flag and the session's creation time twice, not the form's
                    // own times.
                    query += $"('{form.Id}','{form.FormId}','{form.AssessorId}', '{form.WardNo}', '{form.QuestionNo}'," +
                        $"'{form.SubQuestionNo}',@response{i},@keyPoint{i}," +
                        $"@responseText{i},@key{i},'{form.RespondentNo}'," +
                        $"@sessionId,'{session.DbUploaded}','{session.DbCreatedAt}','{session.DbCreatedAt}'),";

                    // Null answer fields are sent as DBNull and stored as SQL NULL, unlike the
                    // user methods, which turn null strings into empty ones. The cast to object
                    // lets the null-coalescing operator choose DBNull.
                    parameters.Add(new MySqlParameter($"@response{i}", (object)form.Response ?? DBNull.Value));
                    parameters.Add(new MySqlParameter($"@keyPoint{i}", (object)form.ResponseKeyPoint ?? DBNull.Value));
                    parameters.Add(new MySqlParameter($"@responseText{i}", (object)form.ResponseText ?? DBNull.Value));
                    parameters.Add(new MySqlParameter($"@key{i}", (object)form.Key ?? DBNull.Value));
                    i++;
                }

                // Replaces the trailing comma left after the last value tuple with the semicolon
                // that ends the statement, before COMMIT is appended.
                query = Helpers.RemoveLastChar(query) + ";";
            }

            // COMMIT follows the last statement in the batch, so the session insert and the form
            // REPLACE are committed together when both succeed.
            query += "\nCOMMIT;";

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddRange(parameters.ToArray());

                    try
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    catch (MySqlException ex)
                    {
                        return false;
                    }
                }
                await connection.CloseAsync();
            }

            return true;
        }

        /// <summary>
        /// Lists every assessment session with the name of its facility. LEFT JOIN keeps sessions
        /// whose facility_id has no facility row; for those, facility_name comes back as DBNull,
        /// which ToString turns into an empty string.
        /// </summary>
        public async Task<List<AssessmentSession>> GetAssessmentsAsync()
        {
            string query = "SELECT s.id, s.facility_id, s.assessment_no, s.session_id, s.created_at, s.updated_at, " +
                "f.name as facility_name, s.uploaded " +
                "FROM mbfhi.assessment_session s " +
                "LEFT JOIN mbfhi.facility f ON f.id = s.facility_id;";

            var sessions = new List<AssessmentSession>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Uploaded is read from the uploaded column through Helpers.ToBoolean.
                        // This is the only session query here that selects that column.
                        sessions.Add(new AssessmentSession
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            AssessmentNo = Helpers.ToInt(reader["assessment_no"]),
                            FacilityId = Helpers.ToInt(reader["facility_id"]),
                            FacilityName = reader["facility_name"].ToString(),
                            SessionId = reader["session_id"].ToString(),
                            Uploaded = Helpers.ToBoolean(reader["uploaded"]),
                            CreatedAt = Helpers.ToDateTime(reader["created_at"]),
                            UpdatedAt = Helpers.ToDateTime(reader["updated_at"])
                        });
                    }
                    await reader.CloseAsync();
                }
                await connection.CloseAsync();

            }

            return sessions;
        }

        /// <summary>
        /// Returns sessions created at or after startDate and last updated at or before endDate.
        /// Both bounds are inclusive and are formatted into the text by Helpers.DatabaseTime, so a
        /// session created inside the range but updated after endDate is left out. The uploaded
        /// column is not selected, so Uploaded keeps its default on these objects.
        /// </summary>
        public async Task<List<AssessmentSession>> GetAssessmentsAsync(DateTime startDate, DateTime endDate)
        {
            string query = $"SELECT s.id, s.facility_id, s.assessment_no, s.session_id, s.created_at, s.updated_at, " +
                $"f.name as facility_name " +
                $"FROM mbfhi.assessment_session s " +
                $"LEFT JOIN mbfhi.facility f ON f.id = s.facility_id " +
                $"WHERE s.created_at >= '{Helpers.DatabaseTime(startDate)}' AND s.updated_at <= '{Helpers.DatabaseTime(endDate)}';";

            var sessions = new List<AssessmentSession>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        sessions.Add(new AssessmentSession
                        {

                            Id = Helpers.ToInt(reader["id"]),
                            AssessmentNo = Helpers.ToInt(reader["assessment_no"]),
                            FacilityId = Helpers.ToInt(reader["facility_id"]),
                            FacilityName = reader["facility_name"].ToString(),
                            SessionId = reader["session_id"].ToString(),
                            CreatedAt = Helpers.ToDateTime(reader["created_at"]),
                            UpdatedAt = Helpers.ToDateTime(reader["updated_at"])
                        });
                    }
                    await reader.CloseAsync();
                }
                await connection.CloseAsync();

            }

            return sessions;
        }

        /// <summary>
        /// Finds a session by its session_id text. The query has no LIMIT and the loop overwrites,
        /// so the last matching row read wins, and null comes back when nothing matches. Uploaded
        /// is not selected here either.
        /// </summary>
        public async Task<AssessmentSession> GetAssessmentByCode(string sessionCode)
        {
            string query = $"SELECT s.id, s.facility_id, s.session_id, s.created_at, s.updated_at, " +
                $"f.name as facility_name, s.assessment_no " +
                $"FROM mbfhi.assessment_session s " +
                $"LEFT JOIN mbfhi.facility f ON f.id = s.facility_id " +
                $"WHERE s.session_id = @sessionCode;";

            AssessmentSession session = null;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@sessionCode", sessionCode ?? "");

                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        session = new AssessmentSession
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            AssessmentNo = Helpers.ToInt(reader["assessment_no"]),
                            FacilityId = Helpers.ToInt(reader["facility_id"]),
                            FacilityName = reader["facility_name"].ToString(),
                            SessionId = reader["session_id"].ToString(),
                            CreatedAt = Helpers.ToDateTime(reader["created_at"]),
                            UpdatedAt = Helpers.ToDateTime(reader["updated_at"])
                        };
                    }
                    await reader.CloseAsync();
                }
                await connection.CloseAsync();

            }

            return session;
        }
        #endregion

        #region Facilities

        /// <summary>
        /// Returns the id and name of every facility. Each "&amp;" in a name becomes "and", so "A
        /// &amp; B" is returned as "A and B".
        /// </summary>
        public async Task<List<Facility>> GetFacilitiesAsync()
        {
            string query = "SELECT id, name FROM mbfhi.facility";

            var facilities = new List<Facility>();
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        facilities.Add(new Facility
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Name = reader["name"].ToString().Replace("&", "and")
                        });
                    }

                    await reader.CloseAsync();
                }
                await connection.CloseAsync();
            }

            return facilities;
        }
        #endregion

        #region Responses
        /// <summary>
        /// Loads every response option, mapping the description column to Text.
        /// </summary>
        public async Task<List<ResponseModel>> GetResponsesAsync()
        {
            string query = "SELECT * FROM mbfhi.responses;";

            var responses = new List<ResponseModel>();
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        responses.Add(new ResponseModel
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Text = reader["description"].ToString()
                        });
                    }

                    await reader.CloseAsync();
                }
                await connection.CloseAsync();
            }

            return responses;
        }

        /// <summary>
        /// Returns the response with this id, or null when there is none. The id is formatted into
        /// the text.
        /// </summary>
        public async Task<ResponseModel> GetResponseAsync(int id)
        {
            string query = $"SELECT * FROM mbfhi.responses WHERE id = {id};";

            ResponseModel response = null;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        response = new ResponseModel
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Text = reader["description"].ToString()
                        };
                    }

                    await reader.CloseAsync();
                }
                await connection.CloseAsync();

            }

            return response;
        }

        /// <summary>
        /// Updates only the description of an existing response. When no row has this Id nothing
        /// changes, and true is still returned.
        /// </summary>
        public async Task<bool> SaveResponse(ResponseModel response)
        {
            string query = $"UPDATE mbfhi.responses SET description = @text WHERE id = {response.Id};";

            await UpdateQueryAsync(query, new MySqlParameter("@text", response.Text ?? ""));
            return true;
        }

        /// <summary>
        /// Inserts the given responses in one statement and returns the affected-row count. INSERT
        /// IGNORE skips ids already present, so only new ids are counted. As with SaveUsersAsync,
        /// at least one response is needed for the VALUES list to hold a tuple.
        /// </summary>
        public async Task<int> SaveResponses(List<ResponseModel> responses)
        {
            string query = "INSERT IGNORE INTO mbfhi.responses VALUES";
            var parameters = new List<MySqlParameter>();
            int i = 0;

            foreach (var x in responses)
            {
                // Each tuple gets its own @text parameter numbered by i. The trailing comma left
                // after the last tuple is stripped by Helpers.RemoveLastChar before execution.
                query += $"('{x.Id}',@text{i}),";
                parameters.Add(new MySqlParameter($"@text{i}", x.Text ?? ""));
                i++;
            }

            int ctr = 0;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(Helpers.RemoveLastChar(query), connection))
                {
                    command.Parameters.AddRange(parameters.ToArray());
                    ctr = await command.ExecuteNonQueryAsync();
                }
                await connection.CloseAsync();
            }

            return ctr;
        }

        /// <summary>
        /// Inserts one response with id 0 and returns either "success" or a message chosen by the
        /// MySqlException number. Errors raised while opening the connection are outside the try
        /// and propagate instead.
        /// </summary>
        public async Task<string> AddResponse(string text)
        {
            string query = "INSERT INTO mbfhi.responses VALUES (0, @text);";

            string result = "success";

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@text", text ?? "");

                    try
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    catch (MySqlException ex)
                    {
                        // 1062 is MySQL's duplicate-entry error, raised when the text collides
                        // with a unique key. Every number other than 0 and 1062 maps to the
                        // generic message.
                        switch (ex.Number)
                        {
                            case 0:
                                result = "Cannot connect to server.";
                                break;

                            case 1062:
                                result = "Duplicate entry.";
                                break;

                            default:
                                result = "Something went wrong. Please contact developer.";
                                break;
                        }
                    }
                }
                await connection.CloseAsync();
            }

            return result;
        }

        /// <summary>
        /// Deletes one response by id and reports "success" or a message from the same error
        /// mapping as AddResponse. Deleting an id that has no row still yields "success".
        /// </summary>
        public async Task<string> DeleteResponseById(int id)
        {
            string query = $"DELETE FROM mbfhi.responses WHERE id = {id}";

            string result = "success";

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    try
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    catch (MySqlException ex)
                    {
                        switch (ex.Number)
                        {
                            case 0:
                                result = "Cannot connect to server.";
                                break;

                            case 1062:
                                result = "Duplicate entry.";
                                break;

                            default:
                                result = "Something went wrong. Please contact developer.";
                                break;
                        }
                    }
                }
                await connection.CloseAsync();
            }

            return result;
        }

        #endregion

        #region Delete
        /// <summary>
        /// Removes a session and its rows in general_form and summary by code, all inside one BEGIN
        /// and COMMIT. The session table is matched on session_id and the other two tables on
        /// session_code.
        /// </summary>
        public async Task DeleteSessionByCode(string session)
        {
            var q = $"BEGIN;\n" +
                $"DELETE FROM mbfhi.assessment_session WHERE session_id = @session; \n" +
                $"DELETE FROM mbfhi.general_form WHERE session_code = @session; \n" +
                $"DELETE FROM mbfhi.summary WHERE session_code = @session; \n" +
                $"COMMIT;";
            // A null code is sent as an empty string, so it matches only rows whose code is empty.
            await UpdateQueryAsync(q, new MySqlParameter("@session", session ?? ""));
        }
        #endregion

        /// <summary>
        /// Marks the rows of one table as uploaded for a session code: 0 selects
        /// assessment_session, 1 selects general_form and 2 selects summary. Any other number runs
        /// no query, and each call touches just one table.
        /// </summary>
        public async Task SetUploaded(int table, string code)
        {
            var sessionQuery = "UPDATE mbfhi.assessment_session SET uploaded = 1 WHERE session_id = @code;";
            var formsQuery = "UPDATE mbfhi.general_form SET uploaded = 1 WHERE session_code = @code;";
            var summaryQuery = "UPDATE mbfhi.summary SET uploaded = 1 WHERE session_code = @code;";

            switch(table)
            {
                case 0:
                    await UpdateQueryAsync(sessionQuery, new MySqlParameter("@code", code ?? ""));
                    break;

                case 1:
                    await UpdateQueryAsync(formsQuery, new MySqlParameter("@code", code ?? ""));
                    break;

                case 2:
                    await UpdateQueryAsync(summaryQuery, new MySqlParameter("@code", code ?? ""));
                    break;
            }
        }

        /// <summary>
        /// Loads every summary question. Rows come back in server order because no ORDER BY is
        /// given.
        /// </summary>
        public async Task<List<SummaryQuestionsModel>> GetSummaryQuestionsAsync()
        {
            string query = "SELECT * FROM mbfhi.summary_questions;";
            var questions = new List<SummaryQuestionsModel>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        questions.Add(new SummaryQuestionsModel
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Step = reader["step"].ToString(),
                            Key = reader["key"].ToString(),
                            Question = reader["question"].ToString(),
                            Hint = reader["hint"].ToString()
                        });
                    }
                    await reader.CloseAsync();
                }
                await connection.CloseAsync();

            }

            return questions;
        }

        /// <summary>
        /// Returns the summary question with this id, or null when none exists.
        /// </summary>
        public async Task<SummaryQuestionsModel> GetSummaryQuestionsAsync(int id)
        {
            string query = $"SELECT * FROM mbfhi.summary_questions WHERE id = {id};";

            SummaryQuestionsModel response = null;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        response = new SummaryQuestionsModel
                        {
                            Id = Helpers.ToInt(reader["id"]),
                            Step = reader["step"].ToString(),
                            Key = reader["key"].ToString(),
                            Question = reader["question"].ToString(),
                            Hint = reader["hint"].ToString()
                        };
                    }

                    await reader.CloseAsync();
                }
                await connection.CloseAsync();

            }

            return response;
        }

        public async Task<bool> SaveSummaryQuestion(SummaryQuestionsModel question)
        {
            // key is a reserved word in MySQL, so the column name is quoted with backticks;
            // without them the statement would fail to parse.
            string query = $"UPDATE mbfhi.summary_questions SET " +
                $"step = @step," +
                $"`key` = @key," +
                $"question = @question," +
                $"hint = @hint " +
                $"WHERE id = {question.Id};";

            // Every field is overwritten, with null values becoming empty strings. Returns true
            // whether or not a row with this Id exists.
            await UpdateQueryAsync(query,
                new MySqlParameter("@step", question.Step ?? ""),
                new MySqlParameter("@key", question.Key ?? ""),
                new MySqlParameter("@question", question.Question ?? ""),
                new MySqlParameter("@hint", question.Hint ?? ""));
            return true;
        }

        /// <summary>
        /// Returns each distinct designation value among users, one entry per value. Returning
        /// inside the using blocks still disposes the command and the connection.
        /// </summary>
        public async Task<List<string>> GetDesignationsAsync()
        {
            string query = "SELECT DISTINCT(designation) FROM mbfhi.users;";
            var designations = new List<string>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // A NULL designation becomes an empty string through DBNull.ToString.
                        designations.Add(reader["designation"].ToString());
                    }
                    await reader.CloseAsync();
                    return designations;
                }
            }
        }

        #region Mode Network
        /// <summary>
        /// Reads the URL stored for the online network type. If several rows match, the last one
        /// read wins, and null comes back when none exist.
        /// </summary>
        public async Task<UrlModel> GetOnlineUrl()
        {
            string query = "SELECT * FROM mbfhi.mode WHERE network_type = 'online';";
            UrlModel url = null;

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        url = new UrlModel
                        {
                            Type = reader["network_type"].ToString(),
                            Url = reader["url"].ToString()
                        };
                    }
                }
                await connection.CloseAsync();
            }

            return url;
        }

        /// <summary>
        /// Replaces the URL of every row whose network_type is online. A null url is stored as an
        /// empty string.
        /// </summary>
        public async Task UpdateUrl(string url)
        {
            string q = "UPDATE mbfhi.mode SET url = @url WHERE network_type = 'online';";

            await UpdateQueryAsync(q, new MySqlParameter("@url", url ?? ""));
        }
        /// <summary>
        /// Synchronously looks up the network type registered for a URL. The match is exact on the
        /// url column, and an empty string comes back when no row matches.
        /// </summary>
        public string CheckMode(string url)
        {
            string q = "SELECT * FROM mbfhi.mode WHERE url = @url";
            string networkType = "";
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                connection.Open();
                using (MySqlCommand command = new MySqlCommand(q, connection))
                {
                    command.Parameters.AddWithValue("@url", url ?? "");

                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        networkType = reader["network_type"].ToString();
                    }
                }
                connection.Close();
            }

            return networkType;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Shared runner for statements that return no rows: it opens a connection, attaches the
        /// parameters in the order given and executes the command. Exceptions are not caught here,
        /// so callers that return true do so only after the statement has run.
        /// </summary>
        private async Task UpdateQueryAsync(string query, params MySqlParameter[] parameters)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddRange(parameters);
                    await command.ExecuteNonQueryAsync();
                }

                await connection.CloseAsync();
            }
        }

        #endregion
    }
}

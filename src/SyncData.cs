/*
 * Polls a MySQL database on a timer and pushes pending lab registrations and approved results to
 * remote HTTP endpoints as XML. load starts a System.Timers.Timer and a BackgroundWorker; each
 * tick starts a pass on the worker unless one is still running, and a pass calls syncData and then
 * syncResult. Each of those opens its own connection, reads pending rows from a stored procedure
 * and hands each row, with that open connection, to a converter. The converter builds one XML
 * document for the row, may read extra observation rows, posts the document through postXMLData,
 * and for each SUCCESS status in the reply inserts a row into sync_alnovan_registration or
 * sync_alnovan_result. Failures are caught and logged through MyDataLog, per row inside the
 * converters and per pass in syncData and syncResult.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Timers;
using System.Data;
using DataServer.MySql;
using MySql.Data.MySqlClient;
using System.Xml;
using System.IO;
using System.Net;

public class SyncData
    {
        /// <summary>
        /// Passes run only on this worker. time_Elapsed checks IsBusy before starting it, so a tick
        /// that arrives while a pass is still running is skipped rather than queued.
        /// </summary>
        BackgroundWorker bwWork = new BackgroundWorker();
        /// <summary>
        /// Used only by the instance methods for pass-level logging. The static converters cannot
        /// reach it, so they create a new MyDataLog for each message they write.
        /// </summary>
        MyDataLog dl = new MyDataLog();
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so time_Elapsed runs on a
        /// different thread from the worker's passes.
        /// </summary>
        System.Timers.Timer timer1 = new System.Timers.Timer();
        /// <summary>
        /// Does nothing. Timer and worker handlers are attached only in load, so nothing syncs
        /// until load is called.
        /// </summary>
        public SyncData()
        { }
       
        /// <summary>
        /// Starts periodic syncing and also runs one pass at once. Both Enabled = true and Start()
        /// start the same timer. Each call adds another handler to Elapsed and DoWork.
        /// </summary>
        public void load()
        {
            // Timer.Interval is in milliseconds, so a SyncInterval of 60000 gives a tick about
            // once a minute. The Interval setter throws ArgumentException for zero or a negative
            // value, and load then stops before anything is started.
            timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
            timer1.Enabled = true;
            timer1.Start();
            bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
            // Starts the first pass right away. Without this call, the first sync would wait one
            // full interval for the first tick.
            bwWork.RunWorkerAsync();
        }
        /// <summary>
        /// Runs on a thread-pool thread owned by the worker. When it returns, IsBusy becomes false
        /// and the next tick may start a new pass.
        /// </summary>
        private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Registrations are sent before results within a pass.
            syncData();
            // syncData catches every exception itself, so a failed registration pass, even a
            // failed connection, still lets the result pass run.
            syncResult();
        }
              
        /// <summary>
        /// Because the timer auto-resets, ticks keep coming. A tick only starts a pass when the
        /// previous pass has finished.
        /// </summary>
        void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!(bwWork.IsBusy))
                bwWork.RunWorkerAsync();
        }

        /// <summary>
        /// Stops only the timer. A pass already running on the worker is not cancelled and runs to
        /// its end. load would start the timer again.
        /// </summary>
        public void stop_App()
        {
            timer1.Stop();
        }
        /// <summary>
        /// Sends every registration row returned by the stored procedure. The same open connection
        /// is passed to each ConvertDataTableToXML call for its observation lookup and its success
        /// insert, so the connection must stay open for the whole loop.
        /// </summary>
        public  void syncData()
        {
            dl.GeneralLog("Sync Start");
            // Each pass builds a new connection from the configured string and disposes of it at
            // the end. No connection is kept between passes.
            MySqlConnection conn = new MySqlConnection(Util.getConString());
            try
            {
            // A failed open ends in the catch below and is logged.
            conn.Open();
            // NOW() is evaluated by the database server, not by this machine's clock. The rows
            // must carry every column the converter reads by name. A missing column throws inside
            // the converter and is logged there for that row only.
            DataTable dt = Util.getDT("CALL get_alnovan_data_registration(NOW());",conn);
                // An empty result is not an error. It is only logged, and the connection is closed
                // below.
                if (dt.Rows.Count > 0)
                {
                // Rows are handled one at a time, and each post completes before the next row
                // starts. A row that fails is logged inside the converter and the loop goes on to
                // the next row.
                foreach (var row in dt.Rows)
                    ConvertDataTableToXML((DataRow)row,conn);
                }
                else
                {
                    dl.GeneralLog("No Data Found at:" + DateTime.Now.ToString());
                }
                // Reached only when the loop completes. The converters catch their own exceptions,
                // so a failed row does not bring the pass here through the catch.
                conn.Close(); conn.Dispose();
            }
            catch (Exception ex)
            {
                // Also runs when Open itself failed, so the connection is released in either case
                // before the error is logged.
                conn.Close(); conn.Dispose();
                dl.GeneralLog("Error at:" +  DateTime.Now.ToString() + " Error " + ex.Message);
            }
        }

        /// <summary>
        /// Same shape as syncData, but for approved results. The stored procedure takes no
        /// argument, and each row goes to ConvertDataTableToXML_Result.
        /// </summary>
        public void syncResult()
        {
            dl.GeneralLog("Sync Result Start");
            MySqlConnection conn = new MySqlConnection(Util.getConString());
            try
            {
            conn.Open();
            // Each row must carry alnovanID, which becomes the TransactionID header and the
            // alnovanID recorded on success.
            DataTable dt = Util.getDT("CALL `get_alnovan_data_result`();", conn);
                // As in the registration pass, an empty result is only logged.
                if (dt.Rows.Count > 0)
                {
                    // Each row is posted and recorded on its own. A failure in one row does not
                    // stop the rows after it.
                    foreach (var row in dt.Rows)
                        ConvertDataTableToXML_Result((DataRow)row,conn);
                }
                else
                {
                    dl.GeneralLog("No Data Found at:" + DateTime.Now.ToString());
                }
                // Closes the connection after the last row, so every converter call in the loop
                // has used it while it was open.
                conn.Close(); conn.Dispose();
            }
            catch (Exception ex)
            {
                conn.Close(); conn.Dispose();
                dl.GeneralLog("Error at:" + DateTime.Now.ToString() + " Error " + ex.Message);
            }
        }

        /// <summary>
        /// Runs a parameterized SELECT on the caller's connection and returns all rows in a new
        /// DataTable. Fill leaves the connection in the state it found it, so an open connection
        /// stays open for the caller's later insert.
        /// </summary>
        static DataTable getParamDT(string query, MySqlConnection conn, params MySqlParameter[] parameters)
        {
            using (MySqlCommand cmd = new MySqlCommand(query, conn))
            using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
            {
                // The adapter holds this same command object, so parameters added after it was
                // built still apply when Fill runs.
                cmd.Parameters.AddRange(parameters);
                DataTable dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Runs a parameterized INSERT or other non-query on the caller's open connection. The
        /// affected row count is discarded, and any database error propagates to the caller's
        /// catch.
        /// </summary>
        static void exeParamQuery(string query, MySqlConnection conn, params MySqlParameter[] parameters)
        {
            using (MySqlCommand cmd = new MySqlCommand(query, conn))
            {
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Turns one registration row into a labRegistrationDetails document, posts it, and records
        /// the reply's TransactionID for each SUCCESS status. Root children, in output order, are
        /// OrderType, patient, referredBy and labDetails. Any exception, from a column lookup to
        /// the insert, is logged with the XML built so far.
        /// </summary>
        static void ConvertDataTableToXML(DataRow row,MySqlConnection conn)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // DocumentElement is still null here, so InsertBefore places the declaration as
                // the document's first node. The root has to be appended after it, because a
                // declaration must come before the root element.
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlElement root = xmlDoc.CreateElement("labRegistrationDetails");
                xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);
                XmlElement OrderType1 = xmlDoc.CreateElement("OrderType");
                // Every registration is sent with OrderType "New". No other order type is
                // produced.
                XmlText OrderType2 = xmlDoc.CreateTextNode("New");
                xmlDoc.AppendChild(root);
                root.AppendChild(OrderType1);
                OrderType1.AppendChild(OrderType2);
                
                //create nodes  
                XmlElement patient1 = xmlDoc.CreateElement("patient");
                XmlElement uhid1 = xmlDoc.CreateElement("uhid");
                // A database NULL comes back as DBNull, whose ToString is an empty string, so a
                // null column is sent as an empty element rather than failing. The same holds for
                // every row[...] read below.
                XmlText uhid2 = xmlDoc.CreateTextNode(row["UHID"].ToString());
                uhid1.AppendChild(uhid2);

                XmlElement TransactionID1 = xmlDoc.CreateElement("TransactionID");
                // The request's TransactionID carries the lab's Test_ID. The TransactionID in the
                // reply is the one stored as alnovanID on success.
                XmlText TransactionID2 = xmlDoc.CreateTextNode(row["Test_ID"].ToString());
                TransactionID1.AppendChild(TransactionID2);

                XmlElement name1 = xmlDoc.CreateElement("name");
                XmlText name2 = xmlDoc.CreateTextNode(row["pname"].ToString());
                name1.AppendChild(name2);

                XmlElement sex1 = xmlDoc.CreateElement("sex");
                XmlText sex2 = xmlDoc.CreateTextNode(row["sex"].ToString());
                sex1.AppendChild(sex2);

                XmlElement phones1 = xmlDoc.CreateElement("phones");
                XmlElement mobile1 = xmlDoc.CreateElement("mobile1");
                // Like the doctor mobile below, a short or empty mobile is sent as ten zeros. Longer
                // values are cut down: "98765432101" becomes "9876543210".
                XmlText mobile2 = xmlDoc.CreateTextNode(row["mobile"].ToString().Length < 10 ? "0000000000" : row["mobile"].ToString().Substring(0,10));
                mobile1.AppendChild(mobile2);
                phones1.AppendChild(mobile1);

                XmlElement email1 = xmlDoc.CreateElement("email");
                XmlText email2 = xmlDoc.CreateTextNode(row["email"].ToString());
                email1.AppendChild(email2);

                XmlElement address1 = xmlDoc.CreateElement("address");
                // Address and location are sent as CDATA, so characters such as & and < reach the
                // receiver as written instead of as entities.
                XmlCDataSection address2 = xmlDoc.CreateCDataSection(row["address"].ToString());
                address1.AppendChild(address2);
                
                XmlElement locationName1 = xmlDoc.CreateElement("locationName");
                XmlCDataSection locationName2 = xmlDoc.CreateCDataSection(row["locationName"].ToString());
                locationName1.AppendChild(locationName2);

                XmlElement pinCode1 = xmlDoc.CreateElement("pinCode");
                XmlText pinCode2 = xmlDoc.CreateTextNode(row["Pincode"].ToString());
                pinCode1.AppendChild(pinCode2);
                
                XmlElement cityName1 = xmlDoc.CreateElement("cityName");
                XmlText cityName2 = xmlDoc.CreateTextNode(row["cityName"].ToString());
                cityName1.AppendChild(cityName2);

                XmlElement stateName1 = xmlDoc.CreateElement("stateName");
                XmlText stateName2 = xmlDoc.CreateTextNode(row["StateName"].ToString());
                stateName1.AppendChild(stateName2);

                XmlElement countryName1 = xmlDoc.CreateElement("countryName");
                XmlText countryName2 = xmlDoc.CreateTextNode(row["CountryName"].ToString());
                countryName1.AppendChild(countryName2);

                XmlElement Age1 = xmlDoc.CreateElement("Age");
                XmlElement value1 = xmlDoc.CreateElement("value");
                XmlElement numericValue1 = xmlDoc.CreateElement("numericValue");
                // Age is nested as Age/value/numericValue plus Age/value/unit, built from
                // AgeNumericValue and AgeUnit.
                XmlText numericValue2 = xmlDoc.CreateTextNode(row["AgeNumericValue"].ToString());
                numericValue1.AppendChild(numericValue2);

                XmlElement unit1 = xmlDoc.CreateElement("unit");
                XmlText unit2 = xmlDoc.CreateTextNode(row["AgeUnit"].ToString());
                unit1.AppendChild(unit2);
                //append nodes  

                value1.AppendChild(numericValue1);
                value1.AppendChild(unit1);
                Age1.AppendChild(value1);

                // The append order fixes the element order inside patient: uhid, name, sex,
                // phones, email, address, locationName, pinCode, cityName, stateName, countryName,
                // Age.
                patient1.AppendChild(uhid1);
                patient1.AppendChild(name1);
                patient1.AppendChild(sex1);
                patient1.AppendChild(phones1);
                patient1.AppendChild(email1);
                patient1.AppendChild(address1);
                patient1.AppendChild(locationName1);
                patient1.AppendChild(pinCode1);
                patient1.AppendChild(cityName1);
                patient1.AppendChild(stateName1);
                patient1.AppendChild(countryName1);
                patient1.AppendChild(Age1);
                
                root.AppendChild(patient1);

                XmlElement referredBy1 = xmlDoc.CreateElement("referredBy");
                XmlElement name = xmlDoc.CreateElement("name");
                // The doctor's name comes from the referby column. The element name is the same as
                // patient/name but sits under referredBy.
                XmlText name_ = xmlDoc.CreateTextNode(row["referby"].ToString());
                name.AppendChild(name_);
                
                XmlElement ReferredDoctorID = xmlDoc.CreateElement("ReferredDoctorID");
                XmlText ReferredDoctorID_ = xmlDoc.CreateTextNode(row["ReferredDoctorID"].ToString());
                ReferredDoctorID.AppendChild(ReferredDoctorID_);

                XmlElement ClinicName = xmlDoc.CreateElement("ClinicName");
                XmlText ClinicName_ = xmlDoc.CreateTextNode(row["ClinicName"].ToString());
                ClinicName.AppendChild(ClinicName_);

                XmlElement ClinicAddress = xmlDoc.CreateElement("ClinicAddress");
                XmlText ClinicAddress_ = xmlDoc.CreateTextNode(row["ClinicAddress"].ToString());
                ClinicAddress.AppendChild(ClinicAddress_);

                XmlElement specializationName = xmlDoc.CreateElement("specializationName");
                XmlText specializationName_ = xmlDoc.CreateTextNode(row["specializationName"].ToString());
                specializationName.AppendChild(specializationName_);
                
                // This email element holds the doctor's address from dremail, separate from the
                // patient's email element.
                XmlElement email = xmlDoc.CreateElement("email");
                XmlText email_ = xmlDoc.CreateTextNode(row["dremail"].ToString());
                email.AppendChild(email_);
                
                XmlElement city = xmlDoc.CreateElement("city");
                XmlText city_ = xmlDoc.CreateTextNode(row["City"].ToString());
                city.AppendChild(city_);

                XmlElement phones = xmlDoc.CreateElement("phones");
                // The doctor's number uses the element name mobile1 under its own phones element,
                // the same shape as the patient's.
                XmlElement mobile = xmlDoc.CreateElement("mobile1");
                XmlText mobile_;
                // A short or empty doctor mobile is replaced by ten zeros. A longer one is cut to
                // its first ten characters.
                if (row["drmobile"].ToString().Length<10)
                {
                    mobile_ = xmlDoc.CreateTextNode("0000000000");
                }
                else
                {
                    mobile_ = xmlDoc.CreateTextNode(row["drmobile"].ToString().Substring(0, 10));
                }
                mobile.AppendChild(mobile_);
                
                //append nodes  
                phones.AppendChild(mobile);
                referredBy1.AppendChild(name);
                referredBy1.AppendChild(ReferredDoctorID);
                referredBy1.AppendChild(ClinicName);
                referredBy1.AppendChild(ClinicAddress);
                referredBy1.AppendChild(specializationName);
                referredBy1.AppendChild(email);
                referredBy1.AppendChild(city);
                referredBy1.AppendChild(phones);
                root.AppendChild(referredBy1);
                
                //registration detail nodes
                XmlNode registrationDetails = xmlDoc.CreateElement("labDetails");
                XmlElement labId = xmlDoc.CreateElement("labId");
                XmlText labId_ = xmlDoc.CreateTextNode(Util.getApp("LabId"));
                labId.AppendChild(labId_);

                XmlElement labName = xmlDoc.CreateElement("name");
                XmlCDataSection labName_ = xmlDoc.CreateCDataSection(Util.getApp("LabName"));
                labName.AppendChild(labName_);

                XmlElement workOrderId = xmlDoc.CreateElement("workOrderId");
                // LedgerTransactionNo is sent as workOrderId and is also stored with the success
                // record below.
                XmlText workOrderId_ = xmlDoc.CreateTextNode(row["LedgerTransactionNo"].ToString());
                workOrderId.AppendChild(workOrderId_);

                XmlElement workOrderDateTime = xmlDoc.CreateElement("workOrderDateTime");
                // If this column is read as a DateTime, ToString formats it with the current
                // culture, so the text sent depends on the machine's regional settings.
                XmlText workOrderDateTime_ = xmlDoc.CreateTextNode(row["workOrderDateTime"].ToString());
                workOrderDateTime.AppendChild(workOrderDateTime_);

                registrationDetails.AppendChild(labId);
                registrationDetails.AppendChild(labName);
                registrationDetails.AppendChild(workOrderId);
                registrationDetails.AppendChild(workOrderDateTime);
                
                // tests holds a single MainTest, so each document registers exactly one
                // investigation from one row.
                XmlNode testDetails = xmlDoc.CreateElement("tests");
                XmlElement testDetails1 = xmlDoc.CreateElement("MainTest");
                XmlElement labTestId = xmlDoc.CreateElement("testCode");
                XmlText labTestId_ = xmlDoc.CreateTextNode(row["Investigation_ID"].ToString());
                labTestId.AppendChild(labTestId_);

                XmlElement labTestName = xmlDoc.CreateElement("Name");
                XmlText labTestName_ = xmlDoc.CreateTextNode(row["InvName"].ToString());
                labTestName.AppendChild(labTestName_);

                testDetails1.AppendChild(labTestId);
                testDetails1.AppendChild(labTestName);
                // Only ReportType "1" looks up observations. Any other value, including empty,
                // takes the else branch and sends one empty subTest.
                if (row["ReportType"].ToString() == "1")
                {
                    // Lists the observations linked to this investigation through
                    // labobservation_investigation. The query has no ORDER BY, so the subTests
                    // appear in whatever order the server returns.
                    DataTable dtObservation = getParamDT("SELECT lm.`LabObservation_ID`,lm.Name FROM `labobservation_master` lm INNER JOIN `labobservation_investigation` li ON lm.`LabObservation_ID`=li.`labObservation_ID` AND li.`Investigation_Id`=@InvestigationID", conn, new MySqlParameter("@InvestigationID", row["Investigation_ID"].ToString()));
                    // When the investigation has no linked observations, one subTest with empty
                    // stestCode and sName is still added, so MainTest always has at least one
                    // subTest.
                    if (dtObservation.Rows.Count > 0)
                    {
                        // One subTest per observation row, for example three linked observations
                        // give three subTest elements after testCode and Name.
                        for (int o = 0; o < dtObservation.Rows.Count; o++)
                        {
                            XmlNode testDetails1S = xmlDoc.CreateElement("subTest");
                            XmlElement labTestIdS = xmlDoc.CreateElement("stestCode");
                            XmlText labTestId_S = xmlDoc.CreateTextNode(dtObservation.Rows[o]["LabObservation_ID"].ToString());
                            labTestIdS.AppendChild(labTestId_S);

                            XmlElement labTestNameS = xmlDoc.CreateElement("sName");
                            XmlText labTestName_S = xmlDoc.CreateTextNode(dtObservation.Rows[o]["Name"].ToString());
                            labTestNameS.AppendChild(labTestName_S);

                            testDetails1S.AppendChild(labTestIdS);
                            testDetails1S.AppendChild(labTestNameS);
                            testDetails1.AppendChild(testDetails1S);
                        }
                    }
                    else
                    {
                        XmlNode testDetails1S = xmlDoc.CreateElement("subTest");
                        XmlElement labTestIdS = xmlDoc.CreateElement("stestCode");
                        XmlText labTestId_S = xmlDoc.CreateTextNode("");
                        labTestIdS.AppendChild(labTestId_S);

                        XmlElement labTestNameS = xmlDoc.CreateElement("sName");
                        XmlText labTestName_S = xmlDoc.CreateTextNode("");
                        labTestNameS.AppendChild(labTestName_S);

                        testDetails1S.AppendChild(labTestIdS);
                        testDetails1S.AppendChild(labTestNameS);
                        testDetails1.AppendChild(testDetails1S);
                    }
                }
                else
                {
                    // Same empty subTest as the no-observation case, so both branches give the
                    // receiver the same shape.
                    XmlNode testDetails1S = xmlDoc.CreateElement("subTest");
                        XmlElement labTestIdS = xmlDoc.CreateElement("stestCode");
                        XmlText labTestId_S = xmlDoc.CreateTextNode("");
                        labTestIdS.AppendChild(labTestId_S);

                        XmlElement labTestNameS = xmlDoc.CreateElement("sName");
                        XmlText labTestName_S = xmlDoc.CreateTextNode("");
                        labTestNameS.AppendChild(labTestName_S);

                        testDetails1S.AppendChild(labTestIdS);
                        testDetails1S.AppendChild(labTestNameS);
                        testDetails1.AppendChild(testDetails1S);
                }

                    // labDetails is appended to the root only now, after its tests are filled in,
                    // so it is the last child of labRegistrationDetails.
                    testDetails.AppendChild(testDetails1);
                    registrationDetails.AppendChild(testDetails);
                    root.AppendChild(registrationDetails);

                // postXMLData returns the reply body only for 201 Created. It returns null for
                // other non-error statuses and text starting "Error:" when it throws. Neither of
                // those parses, so LoadXml throws and the row ends in the catch.
                string result = postXMLData(xmlDoc, "Registration");
                XmlDocument xmlDataRespose = new XmlDocument();
                xmlDataRespose.LoadXml(result);
                // OuterXml of the root drops the XML declaration before ReadXml. ReadXml infers
                // tables from the shape, for example a root holding status and TransactionID
                // elements gives one table with one row.
                System.IO.StringReader theReader = new System.IO.StringReader(xmlDataRespose.DocumentElement.OuterXml);
                DataSet theDataSet = new DataSet();
                theDataSet.ReadXml(theReader);
                // A reply that infers no table makes Tables[0] throw, and one without a status
                // column makes the lookup throw. Both end in the catch with the request XML
                // logged.
                for (int i = 0; i < theDataSet.Tables[0].Rows.Count; i++)
                {
                    // Each row of the first table has its own status and TransactionID.
                    if (Util.GetString(theDataSet.Tables[0].Rows[i]["status"]) == "SUCCESS")
                    {
                        // The partner's TransactionID is stored as alnovanID next to the lab's
                        // own Test_ID and LedgerTransactionNo.
                        string Str = "INSERT INTO sync_alnovan_registration(Test_ID,LedgerTransactionNo,alnovanID) values(@TestID,@LedgerTransactionNo,@alnovanID); ";

                        // The insert runs on the pass's open connection. If it throws, the catch
                        // logs the error even though the post was already accepted.
                        exeParamQuery(Str, conn,
                            new MySqlParameter("@TestID", row["Test_ID"].ToString()),
                            new MySqlParameter("@LedgerTransactionNo", row["LedgerTransactionNo"].ToString()),
                            new MySqlParameter("@alnovanID", theDataSet.Tables[0].Rows[i]["TransactionID"].ToString()));
                    }
                    else
                    {
                        // A non-SUCCESS status writes nothing to the table. It logs the full reply
                        // and the request XML.
                        new MyDataLog().GeneralLog("ERRRO : " + DateTime.Now + " " + result + System.Environment.NewLine + " XML : " + xmlDoc.InnerXml);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures for this row only, from column lookups, the post, parsing or
                // the insert, so syncData moves on to the next row.
                new MyDataLog().GeneralLog("Error at:" + DateTime.Now.ToString() + " Error " + ex.Message + " XML : " + xmlDoc.InnerXml);
            }
        }

        /// <summary>
        /// Builds one InvestigationResult document from an approved result row, posts it, and on
        /// SUCCESS records it in sync_alnovan_result. Errors are caught and logged per row, like
        /// the registration path.
        /// </summary>
        static void ConvertDataTableToXML_Result(DataRow row,MySqlConnection conn)
        {
            // Posts through the Result endpoint rather than the Registration one. The document
            // root is InvestigationResult, holding headerDetails followed by one TestResults
            // element.
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlElement root = xmlDoc.CreateElement("InvestigationResult");
                // As in the registration builder, the declaration is placed first while the
                // document has no root yet.
                xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);
                xmlDoc.AppendChild(root);

                XmlElement headerDetails = xmlDoc.CreateElement("headerDetails");
                XmlElement labID = xmlDoc.CreateElement("labID");
                XmlText labID_ = xmlDoc.CreateTextNode(Util.getApp("LabId"));
                labID.AppendChild(labID_);

                XmlElement transactionID = xmlDoc.CreateElement("TransactionID");
                XmlText transactionID_ = xmlDoc.CreateTextNode(row["alnovanID"].ToString());
                transactionID.AppendChild(transactionID_);

                XmlElement patientUHID = xmlDoc.CreateElement("patientUHID");
                // The patient is identified here by the Patient_ID column, not by the UHID column
                // used for registrations.
                XmlText patientUHID_ = xmlDoc.CreateTextNode(row["Patient_ID"].ToString());
                patientUHID.AppendChild(patientUHID_);

                XmlElement workOrderId = xmlDoc.CreateElement("workOrderId");
                XmlText workOrderId_ = xmlDoc.CreateTextNode(row["LedgerTransactionNo"].ToString());
                workOrderId.AppendChild(workOrderId_);

                XmlElement createdDateTime = xmlDoc.CreateElement("createdDateTime");
                // ApprovedDate is used as the header's createdDateTime and again as each
                // observation's createdDateTime.
                XmlText createdDateTime_ = xmlDoc.CreateTextNode(row["ApprovedDate"].ToString());
                createdDateTime.AppendChild(createdDateTime_);

                XmlElement createdByName = xmlDoc.CreateElement("createdByName");
                XmlText createdByName_ = xmlDoc.CreateTextNode(row["ResultEnteredName"].ToString());
                createdByName.AppendChild(createdByName_);

                    XmlElement approvedByName = xmlDoc.CreateElement("approvedByName");
                    XmlText approvedByName_ = xmlDoc.CreateTextNode(row["ApprovedName"].ToString());
                    approvedByName.AppendChild(approvedByName_);

                    XmlElement ReportPDFLink = xmlDoc.CreateElement("ReportPDFLink");
                    // ReportURL is a template whose literal tokens LEDGERTRANSACTIONNO and TEST_ID
                    // are replaced with the row's values, case-sensitively. For example
                    // "…?l=LEDGERTRANSACTIONNO&t=TEST_ID" with 123 and 45 becomes "…?l=123&t=45".
                    // As a text node, its & is written as &amp; in the XML.
                    XmlText ReportPDFLink_ = xmlDoc.CreateTextNode(Util.getApp("ReportURL").Replace("LEDGERTRANSACTIONNO", row["LedgerTransactionNo"].ToString()).Replace("TEST_ID", row["Test_ID"].ToString()));
                    ReportPDFLink.AppendChild(ReportPDFLink_);

                    XmlElement sampleReceivedDateTime = xmlDoc.CreateElement("sampleReceivedDateTime");
                    XmlText sampleReceivedDateTime_ = xmlDoc.CreateTextNode(row["SampleDate"].ToString());
                    sampleReceivedDateTime.AppendChild(sampleReceivedDateTime_);
                    
                    XmlElement comment = xmlDoc.CreateElement("comment");
                    // The header comment is always sent empty.
                    XmlText comment_ = xmlDoc.CreateTextNode("");
                    comment.AppendChild(comment_);

                    headerDetails.AppendChild(labID);
                    headerDetails.AppendChild(transactionID);
                    headerDetails.AppendChild(patientUHID);
                    headerDetails.AppendChild(workOrderId);
                    headerDetails.AppendChild(createdDateTime);
                    headerDetails.AppendChild(createdByName);
                    headerDetails.AppendChild(approvedByName);
                    headerDetails.AppendChild(ReportPDFLink);
                    headerDetails.AppendChild(sampleReceivedDateTime);
                    headerDetails.AppendChild(comment);
                    root.AppendChild(headerDetails);
                // ReportType "1" sends one observation per row of patient_labobservation_opd.
                // Every other value sends the investigation's text descriptions from
                // patient_labobservation_opd_text.
                if (row["ReportType"].ToString() == "1")
                {
                    XmlElement TestResults = xmlDoc.CreateElement("TestResults");
                    // Observations holds testCode and test first, then the observation elements,
                    // and TestResults wraps it.
                    XmlElement Observations = xmlDoc.CreateElement("Observations");

                    XmlElement testCode = xmlDoc.CreateElement("testCode");
                    XmlText testCode_ = xmlDoc.CreateTextNode(row["Investigation_ID"].ToString());
                    testCode.AppendChild(testCode_);

                    XmlElement test = xmlDoc.CreateElement("test");
                    XmlText test_ = xmlDoc.CreateTextNode(row["InvName"].ToString());
                    test.AppendChild(test_);

                    Observations.AppendChild(testCode);
                    Observations.AppendChild(test);

                    // The SQL replaces an empty MinValue with -99999 and an empty MaxValue with
                    // 9999999, and skips rows whose VALUE is 'HEAD'. A NULL limit does not equal
                    // '' and stays NULL, which reaches the XML as an empty element. The IsNumeric
                    // column chooses the branch below.
                    DataTable dtObservation = getParamDT("SELECT `LabObservationName`,`LabObservation_ID`,`Value`,if(`MinValue`='',-99999,`MinValue`)`MinValue`,if(`MaxValue`='',9999999,`MaxValue`)`MaxValue`,`ReadingFormat`, `IsNumeric`(VALUE) IsNumeric FROM `patient_labobservation_opd` WHERE test_id=@TestID AND VALUE <>'HEAD' ;", conn, new MySqlParameter("@TestID", row["Test_ID"].ToString()));
                    // With no observation rows, Observations carries only testCode and test, and
                    // the document is still posted.
                    for (int o = 0; o < dtObservation.Rows.Count; o++)
                    {
                        XmlElement observation = xmlDoc.CreateElement("observation");

                        XmlElement observationName = xmlDoc.CreateElement("observationName");
                        XmlText observationName_ = xmlDoc.CreateTextNode(dtObservation.Rows[o]["LabObservationName"].ToString());
                        observationName.AppendChild(observationName_);

                        XmlElement observationID = xmlDoc.CreateElement("observationID");
                        XmlText observationID_ = xmlDoc.CreateTextNode(dtObservation.Rows[o]["LabObservation_ID"].ToString());
                        observationID.AppendChild(observationID_);

                        // IsNumeric "1" sends a Numeric result with the value, unit and limits
                        // from the query. Anything else sends a Text result, with the value moved
                        // into textReport.
                        if (dtObservation.Rows[o]["IsNumeric"].ToString() == "1")
                        {
                            XmlElement resultType = xmlDoc.CreateElement("resultType");
                            XmlText resultType_ = xmlDoc.CreateTextNode("Numeric");
                            resultType.AppendChild(resultType_);

                            XmlElement resultValue = xmlDoc.CreateElement("resultValue");
                            XmlText resultValue_ = xmlDoc.CreateTextNode(dtObservation.Rows[o]["Value"].ToString());
                            resultValue.AppendChild(resultValue_);

                            XmlElement unit = xmlDoc.CreateElement("unit");
                            // ReadingFormat is sent as CDATA, so unit text containing < or & goes
                            // through unescaped.
                            XmlCDataSection unit_ = xmlDoc.CreateCDataSection(dtObservation.Rows[o]["ReadingFormat"].ToString());
                            unit.AppendChild(unit_);

                            XmlElement createdDateTimeR = xmlDoc.CreateElement("createdDateTime");
                            XmlText createdDateTime_R = xmlDoc.CreateTextNode(row["ApprovedDate"].ToString());
                            createdDateTimeR.AppendChild(createdDateTime_R);

                            XmlElement referenceValue = xmlDoc.CreateElement("referenceValue");
                            XmlElement MinValue = xmlDoc.CreateElement("MinValue");
                            // Already defaulted by the query, for example an empty MinValue
                            // arrives here as -99999.
                            XmlText MinValue_ = xmlDoc.CreateTextNode(dtObservation.Rows[o]["MinValue"].ToString());
                            MinValue.AppendChild(MinValue_);

                            XmlElement MaxValue = xmlDoc.CreateElement("MaxValue");
                            XmlText MaxValue_ = xmlDoc.CreateTextNode(dtObservation.Rows[o]["MaxValue"].ToString());
                            MaxValue.AppendChild(MaxValue_);
                            referenceValue.AppendChild(MinValue);
                            referenceValue.AppendChild(MaxValue);

                            XmlElement textReport = xmlDoc.CreateElement("textReport");
                            XmlText textReport_ = xmlDoc.CreateTextNode("");
                            textReport.AppendChild(textReport_);

                            observation.AppendChild(observationName);
                            observation.AppendChild(observationID);
                            observation.AppendChild(resultType);
                            observation.AppendChild(resultValue);
                            observation.AppendChild(unit);
                            observation.AppendChild(createdDateTimeR);
                            observation.AppendChild(referenceValue);
                            observation.AppendChild(textReport);
                            Observations.AppendChild(observation);
                        }
                        else
                        {
                            XmlElement resultType = xmlDoc.CreateElement("resultType");
                            XmlText resultType_ = xmlDoc.CreateTextNode("Text");
                            resultType.AppendChild(resultType_);

                            XmlElement resultValue = xmlDoc.CreateElement("resultValue");
                            // For a text result, resultValue and both limits are fixed at "0" and
                            // the actual value goes only into textReport.
                            XmlText resultValue_ = xmlDoc.CreateTextNode("0");
                            resultValue.AppendChild(resultValue_);

                            XmlElement unit = xmlDoc.CreateElement("unit");
                            XmlCDataSection unit_ = xmlDoc.CreateCDataSection(dtObservation.Rows[o]["ReadingFormat"].ToString());
                            unit.AppendChild(unit_);

                            XmlElement createdDateTimeR = xmlDoc.CreateElement("createdDateTime");
                            XmlText createdDateTime_R = xmlDoc.CreateTextNode(row["ApprovedDate"].ToString());
                            createdDateTimeR.AppendChild(createdDateTime_R);

                            XmlElement referenceValue = xmlDoc.CreateElement("referenceValue");
                            XmlElement MinValue = xmlDoc.CreateElement("MinValue");
                            XmlText MinValue_ = xmlDoc.CreateTextNode("0");
                            MinValue.AppendChild(MinValue_);

                            XmlElement MaxValue = xmlDoc.CreateElement("MaxValue");
                            XmlText MaxValue_ = xmlDoc.CreateTextNode("0");
                            MaxValue.AppendChild(MaxValue_);
                            referenceValue.AppendChild(MinValue);
                            referenceValue.AppendChild(MaxValue);

                            XmlElement textReport = xmlDoc.CreateElement("textReport");
                            // The value is sent as CDATA, so free text containing markup
                            // characters is kept as written.
                            XmlCDataSection textReport_ = xmlDoc.CreateCDataSection(dtObservation.Rows[o]["Value"].ToString());
                            textReport.AppendChild(textReport_);

                            observation.AppendChild(observationName);
                            observation.AppendChild(observationID);
                            observation.AppendChild(resultType);
                            observation.AppendChild(resultValue);
                            observation.AppendChild(unit);
                            observation.AppendChild(createdDateTimeR);
                            observation.AppendChild(referenceValue);
                            observation.AppendChild(textReport);
                            Observations.AppendChild(observation);
                        }
                    }

                    TestResults.AppendChild(Observations);
                    root.AppendChild(TestResults);
                }
                else
                {
                    XmlElement TestResults = xmlDoc.CreateElement("TestResults");
                    XmlElement Observations = xmlDoc.CreateElement("Observations");

                    XmlElement testCode = xmlDoc.CreateElement("testCode");
                    XmlText testCode_ = xmlDoc.CreateTextNode(row["Investigation_ID"].ToString());
                    testCode.AppendChild(testCode_);

                    XmlElement test = xmlDoc.CreateElement("test");
                    XmlText test_ = xmlDoc.CreateTextNode(row["InvName"].ToString());
                    test.AppendChild(test_);

                    Observations.AppendChild(testCode);
                    Observations.AppendChild(test);

                    // Each description row becomes one observation. There is no per-observation
                    // name or ID in this table, so the investigation's own values are used
                    // instead.
                    DataTable dtObservation = getParamDT("SELECT  `LabInves_Description` FROM`patient_labobservation_opd_text` WHERE `Test_ID`=@TestID ;", conn, new MySqlParameter("@TestID", row["Test_ID"].ToString()));
                    for (int o = 0; o < dtObservation.Rows.Count; o++)
                    {
                        XmlElement observation = xmlDoc.CreateElement("observation");

                        XmlElement observationName = xmlDoc.CreateElement("observationName");
                        // Name and ID come from the parent row, so several description rows give
                        // several observations with the same observationName and observationID.
                        XmlText observationName_ = xmlDoc.CreateTextNode(row["InvName"].ToString());
                        observationName.AppendChild(observationName_);

                        XmlElement observationID = xmlDoc.CreateElement("observationID");
                        XmlText observationID_ = xmlDoc.CreateTextNode(row["Investigation_ID"].ToString());
                        observationID.AppendChild(observationID_);

                        XmlElement resultType = xmlDoc.CreateElement("resultType");
                        XmlText resultType_ = xmlDoc.CreateTextNode("Text");
                        resultType.AppendChild(resultType_);

                        XmlElement resultValue = xmlDoc.CreateElement("resultValue");
                        XmlText resultValue_ = xmlDoc.CreateTextNode("0");
                        resultValue.AppendChild(resultValue_);

                        XmlElement unit = xmlDoc.CreateElement("unit");
                        // Text reports carry no unit, so unit is sent empty.
                        XmlText unit_ = xmlDoc.CreateTextNode("");
                        unit.AppendChild(unit_);

                        XmlElement createdDateTimeR = xmlDoc.CreateElement("createdDateTime");
                        XmlText createdDateTime_R = xmlDoc.CreateTextNode(row["ApprovedDate"].ToString());
                        createdDateTimeR.AppendChild(createdDateTime_R);

                        XmlElement referenceValue = xmlDoc.CreateElement("referenceValue");
                        XmlElement MinValue = xmlDoc.CreateElement("MinValue");
                        XmlText MinValue_ = xmlDoc.CreateTextNode("0");
                        MinValue.AppendChild(MinValue_);

                        XmlElement MaxValue = xmlDoc.CreateElement("MaxValue");
                        XmlText MaxValue_ = xmlDoc.CreateTextNode("0");
                        MaxValue.AppendChild(MaxValue_);
                        referenceValue.AppendChild(MinValue);
                        referenceValue.AppendChild(MaxValue);

                        XmlElement textReport = xmlDoc.CreateElement("textReport");
                        XmlCDataSection textReport_ = xmlDoc.CreateCDataSection(dtObservation.Rows[o]["LabInves_Description"].ToString());
                        textReport.AppendChild(textReport_);

                        observation.AppendChild(observationName);
                        observation.AppendChild(observationID);
                        observation.AppendChild(resultType);
                        observation.AppendChild(resultValue);
                        observation.AppendChild(unit);
                        observation.AppendChild(createdDateTimeR);
                        observation.AppendChild(referenceValue);
                        observation.AppendChild(textReport);
                        Observations.AppendChild(observation);
                    }
                    TestResults.AppendChild(Observations);
                    root.AppendChild(TestResults);
                }

                // The reply is parsed exactly as in the registration path, and an unparsable or
                // missing reply ends in the catch.
                string result = postXMLData(xmlDoc, "Result");
                XmlDocument xmlDataRespose = new XmlDocument();
                xmlDataRespose.LoadXml(result);

                System.IO.StringReader theReader = new System.IO.StringReader(xmlDataRespose.DocumentElement.OuterXml);
                DataSet theDataSet = new DataSet();
                theDataSet.ReadXml(theReader);
                for (int i = 0; i < theDataSet.Tables[0].Rows.Count; i++)
                {
                    if (Util.GetString(theDataSet.Tables[0].Rows[i]["status"]) == "SUCCESS")
                    {
                        // The recorded alnovanID is the one from the source row, not from the
                        // response, unlike the registration insert.
                        string Str = "INSERT INTO sync_alnovan_result(Test_ID,LedgerTransactionNo,alnovanID) values(@TestID,@LedgerTransactionNo,@alnovanID); ";

                        // The insert uses the pass's open connection. A failure here is caught
                        // below after the post was already accepted.
                        exeParamQuery(Str, conn,
                            new MySqlParameter("@TestID", row["Test_ID"].ToString()),
                            new MySqlParameter("@LedgerTransactionNo", row["LedgerTransactionNo"].ToString()),
                            new MySqlParameter("@alnovanID", row["alnovanID"].ToString()));
                    }
                    else
                    {
                        // A non-SUCCESS status writes nothing to sync_alnovan_result. It logs the
                        // full reply and the request XML.
                        new MyDataLog().GeneralLog("ERRRO : " + DateTime.Now + " " + result + System.Environment.NewLine + " XML : " + xmlDoc.InnerXml);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only this row is affected. syncResult continues with the next row.
                new MyDataLog().GeneralLog("Error at:" + DateTime.Now.ToString() + " Error " + ex.Message + " XML : " + xmlDoc.InnerXml);
            }
        }
      
        /// <summary>
        /// Posts the whole document and returns the reply body as a string. It returns the body
        /// only on 201 Created, null for other statuses that do not throw, and "Error:" plus the
        /// exception text when anything throws.
        /// </summary>
        public static string postXMLData(XmlDocument requestXml, string Type)
        {
            try
            {
                string URL = "";
                // Registration uses the SyncAPI setting and Result uses SyncAPIResult. Any other
                // Type leaves URL empty, and WebRequest.Create then throws, so the call returns an
                // "Error:" string.
                if (Type == "Registration")
                    URL = Util.getApp("SyncAPI");
                else if (Type == "Result")
                    URL = Util.getApp("SyncAPIResult");
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
                // ContentLength is set from the encoded byte count, so it always matches what is
                // written.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(requestXml.InnerXml);
                req.ContentType = "application/xml; endoding=utf-8";
                req.ContentLength = bytes.Length;
                req.Accept = "application/xml;  encoding=utf-8";
                req.Method = "POST";
                // GetRequestStream opens the connection. The stream must be closed before
                // GetResponse, or the request is not complete.
                System.IO.Stream os = req.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);
                os.Close();
                // GetResponse throws WebException for status codes of 400 and above, so those
                // replies come back as "Error:" strings rather than null.
                System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();
                // Only 201 Created counts as success. For example, a 200 OK reply is closed unread
                // and the method returns null.
                if (resp.StatusCode == System.Net.HttpStatusCode.Created)
                {
                    var response = resp.GetResponseStream();
                    var content = new System.IO.StreamReader(response).ReadToEnd();
                    // An unclosed reply holds one of the two connections allowed per host, so
                    // the third post would wait until it times out.
                    resp.Close();
                    return content;
                }
                resp.Close();
            }
            catch (Exception ex)
            {
                // ex.ToString includes the exception type, message and stack trace. The caller
                // parses this as XML, so its own catch logs the parse error's message rather than
                // this text.
                return "Error:" + ex.ToString();
            }
            // Reached only when the reply arrived with a status other than 201. LoadXml in either
            // caller then throws on the null.
            return null;
        }
    }

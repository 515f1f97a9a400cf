-- The mbfhi database. Safe to load again: nothing that exists is dropped or changed.
CREATE DATABASE IF NOT EXISTS mbfhi;

CREATE TABLE IF NOT EXISTS mbfhi.users (
  id INT AUTO_INCREMENT PRIMARY KEY,
  level INT NOT NULL DEFAULT 3,
  username VARCHAR(100) NOT NULL,
  password VARCHAR(255) NOT NULL,
  fname VARCHAR(100),
  mname VARCHAR(100),
  lname VARCHAR(100),
  contact_no VARCHAR(50),
  email VARCHAR(100),
  designation VARCHAR(100),
  last_login DATETIME NULL,
  created_at DATETIME NULL,
  updated_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS mbfhi.assessment_session (
  id INT AUTO_INCREMENT PRIMARY KEY,
  assessment_no INT,
  facility_id INT,
  session_id VARCHAR(100) NOT NULL UNIQUE,
  uploaded TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME NULL,
  updated_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS mbfhi.general_form (
  id INT AUTO_INCREMENT PRIMARY KEY,
  form_id VARCHAR(50),
  assessor_id INT,
  ward_no VARCHAR(50),
  question_no VARCHAR(50),
  sub_question_no VARCHAR(50),
  response TEXT NULL,
  response_keypoint TEXT,
  response_text TEXT,
  `key` VARCHAR(50),
  respondent_no INT,
  session_code VARCHAR(100),
  uploaded TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME NULL,
  updated_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS mbfhi.summary (
  id INT AUTO_INCREMENT PRIMARY KEY,
  step VARCHAR(20),
  summary_ans TINYINT(1) NOT NULL DEFAULT 0,
  achievements TEXT,
  improvements_rqd TEXT,
  improvements_reco TEXT,
  session_code VARCHAR(100),
  uploaded TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS mbfhi.summary_questions (
  id INT AUTO_INCREMENT PRIMARY KEY,
  step VARCHAR(20),
  `key` VARCHAR(50),
  question TEXT,
  hint TEXT
);

CREATE TABLE IF NOT EXISTS mbfhi.responses (
  id INT AUTO_INCREMENT PRIMARY KEY,
  description VARCHAR(255) NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS mbfhi.facility (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS mbfhi.mode (
  network_type VARCHAR(20) PRIMARY KEY,
  url VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS mbfhi.province (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS mbfhi.muncity (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  province_id INT
);

CREATE TABLE IF NOT EXISTS mbfhi.barangay (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  muncity_id INT
);

-- The online copy of the program (see README).
INSERT IGNORE INTO mbfhi.mode VALUES ('online', 'http://127.0.0.1:5001');

-- The first super admin: username admin, password admin123 (PasswordHasher hash).
INSERT IGNORE INTO mbfhi.users VALUES (1, 1, 'admin',
  'AQAAAAIAAYagAAAAEPUhVAECBS32UlUel+qJZyRjNm0/ZWU/ihglmMyFSHshnHAIXMWEcTba4NInKff4WQ==',
  'System', '', 'Administrator', '', '', 'admin', NULL, NOW(), NOW());

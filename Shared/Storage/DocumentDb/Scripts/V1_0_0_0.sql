create table if not exists Document
(
	DocumentType text not null,
	Id text not null,
	Timestamp text,
	UpdatedUtcTime text,
	Content text not null,
	primary key (DocumentType, Id)
);

/* Exemplo: a empresa e alguns produtos, como o ERP da loja os grava. */
insert into EMPRESA (CODIGO, NOME) values (1, 'LOJA EXEMPLO');
insert into PRODUTOS (CODIGO, DESCRICAO, PRECO, PRECO_PROMOCIONAL, ESTOQUE) values (1, 'ARROZ 5KG', 25.90, 19.90, 50);
insert into PRODUTOS (CODIGO, DESCRICAO, PRECO, PRECO_PROMOCIONAL, ESTOQUE) values (2, 'FEIJAO 1KG', 8.50, null, 30);
insert into PRODUTOS (CODIGO, DESCRICAO, PRECO, PRECO_PROMOCIONAL, ESTOQUE) values (3, 'ARROZ INTEGRAL 1KG', 7.20, null, 10);
commit;
